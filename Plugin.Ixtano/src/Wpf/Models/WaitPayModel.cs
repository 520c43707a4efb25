/*
 * Polls a caller-supplied payment check every two seconds in the background until payment is seen
 * or the user cancels. The outcome is reported through PayResult and one of two callbacks. The
 * constructor starts polling itself without awaiting it. The polling thread and Cancel share _paid
 * and _canceled, and the lock lets whichever happens first win, so at most one callback runs.
 */
using Plugin.Ixtano.App.Wpf.Base;
using Polly;
using Polly.Retry;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Ixtano.App.Wpf.Models
{
    internal class WaitPayModel : BaseModel
    {
        public enum WaitPayResultType
        {
            None,
            Paid,
            Canceled
        }

        private readonly Action _onPaid;
        private readonly Action _onCancel;
        private readonly Func<bool> _checkPay;
        private readonly AsyncRetryPolicy<bool> _retryPolicy;
        // Guards _canceled and _paid, so that a payment ends either paid or cancelled, never both.
        private readonly object _sync = new object();
        private bool _canceled;
        private bool _paid;
        private WaitPayResultType _payResult;

        public WaitPayResultType PayResult
        {
            get => _payResult;
            set
            {
                if (_payResult != value)
                {
                    _payResult = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Title { get; }
        public string Description { get; }

        public WaitPayModel() { }

        public WaitPayModel(
            string title,
            string description,
            Action onPaid,
            Action onCancel,
            Func<bool> checkPay)
        {
            Title = title;
            Description = description;
            _onPaid = onPaid;
            _onCancel = onCancel;
            _checkPay = checkPay;

            // The result predicate ignores the returned value and reads the flags instead. Polling
            // repeats with a fixed 2 second wait for as long as neither flag is set. For example,
            // a check returning false three times and then true gives four calls about six seconds
            // apart from first to last.
            _retryPolicy = Policy.HandleResult<bool>(paid => !_canceled && !_paid)
                .WaitAndRetryForeverAsync(item => TimeSpan.FromSeconds(2));

            // The returned task is not kept, so polling can stop only through the flags.
            _retryPolicy.ExecuteAsync(ExecuteAsync);
        }

        /// <summary>
        /// Runs one poll on a pool thread. An exception from the check is logged and treated as
        /// "not paid", so the policy keeps retrying.
        /// </summary>
        public Task<bool> ExecuteAsync()
        {
            return Task.Run(() =>
            {   
                try
                {
                    var paid = _checkPay.Invoke();
                    lock (_sync)
                    {
                        // A payment detected after Cancel is ignored, because _paid stays false
                        // once _canceled is set.
                        _paid = paid && !_canceled;
                    }
                    if (_paid)
                    {
                        // PayResult changes on this background thread, one second before the paid
                        // callback runs.
                        PayResult = WaitPayResultType.Paid;
                        // На случай, если клиент всё таки не распознает состояние оплаты
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        _onPaid?.Invoke();
                    }
                    return _paid;
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Acts only on the first call, and only if no payment has been recorded. The callback runs
        /// on a separate task, so Cancel returns at once. Polling stops at its next predicate
        /// check.
        /// </summary>
        public void Cancel()
        {
            lock (_sync)
            {
                if (!_canceled && !_paid)
                {
                    _canceled = true;
                    Task.Run(() =>
                    {
                        PayResult = WaitPayResultType.Canceled;
                        // На случай, если клиент всё таки не распознает состояние оплаты
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        _onCancel?.Invoke();
                    });
                }
            }
        }

        /// <summary>
        /// Cancel stays enabled in every state, and the guard inside Cancel absorbs repeated
        /// presses.
        /// </summary>
        public bool CanCancel()
        {
            return true;
        }
    }
}
