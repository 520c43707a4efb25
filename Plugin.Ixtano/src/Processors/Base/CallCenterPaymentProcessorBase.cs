/*
 * Watches every order change and every payment-screen update, finds the payment type whose name
 * matches PaymentSystemName ignoring case, and reports a payment of that type to the subclass
 * through OnPaymentAdded. It calls OnPaymentDeleted when the order no longer holds such a payment
 * but still carries external data under that type's id. Subclasses supply the name and the three
 * handlers. Ids of payments already reported sit in one list, filled at construction with existing
 * payments of the type, so each payment item reaches OnPaymentAdded at most once per instance.
 * Disposing ends both subscriptions.
 */
namespace Plugin.Ixtano.App.Processors.Base
{
    using Extensions.Order;
    using Models;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.OperationContexts;
    using Resto.Front.Api.UI;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Disposables;

    internal abstract class CallCenterPaymentProcessorBase : IDisposable
    {
        private bool disposedValue;
        /// <summary>
        /// Ids of payment items already passed to OnPaymentAdded; the shown code only adds to it,
        /// so a repeated notification for the same item is ignored.
        /// </summary>
        private readonly List<Guid> _addedPaymentItemIds;
        private readonly CompositeDisposable _subscriptions;

        /// <summary>
        /// Compared with payment type names ignoring case; if no type matches, First throws in the
        /// handlers below and the error is only logged.
        /// </summary>
        public abstract string PaymentSystemName { get; }

        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem);

        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm);

        public abstract void OnPaymentDeleted(IOrder order, IPaymentType paymentType);

        protected CallCenterPaymentProcessorBase()
        {
            // Payments of this type that exist before the processor starts are recorded up front,
            // so they are never reported as newly added.
            _addedPaymentItemIds = PluginContext.Operations
                 .GetOrders(false, false)
                 .SelectMany(item => item.Payments)
                 .Where(item => string.Equals(item.Type.Name, PaymentSystemName, StringComparison.OrdinalIgnoreCase))
                 .Select(item => item.Id)
                 .ToList();

            // Every OrderChanged notification goes to OnOrderChanged, which runs both the added
            // and the deleted check.
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Notifications.OrderChanged
                    .Subscribe(OnOrderChanged)
            };

            _subscriptions.Add(PluginContext.Notifications
                .PaymentScreenUpdated
                .Subscribe(OnPaymentScreenUpdated));
        }

        /// <summary>
        /// Takes the first payment of this type on the changed order, or null when there is none.
        /// It then runs the added and deleted checks in separate try blocks, so a failure in one
        /// still lets the other run. The outer catch covers the payment type lookup.
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> arg)
        {
            try
            {
                var paymentType = PluginContext.Operations.GetPaymentTypes()
                    .First(item => string.Equals(item.Name, PaymentSystemName, StringComparison.OrdinalIgnoreCase));

                var order = arg.Entity;
                var paymentItem = order.Payments.FirstOrDefault(item => item.Type.Id == paymentType.Id);
                try
                {
                    CallPaymentAdded(order, paymentItem);
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }

                try
                {
                    CallPaymentDeleted(order, paymentType);
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Runs only the added check, passing the view manager so the subclass overload that can
        /// show UI is chosen. The order is fetched by id, while the payment item comes from the
        /// screen context's own payment list.
        /// </summary>
        private void OnPaymentScreenUpdated((PaymentScreenUpdatedContext context, IViewManager vm) args)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(args.context.OrderId);
                var paymentType = PluginContext.Operations.GetPaymentTypes()
                    .First(item => string.Equals(item.Name, PaymentSystemName, StringComparison.OrdinalIgnoreCase));

                var paymentItem = args.context.Payments.FirstOrDefault(item => item.Type.Id == paymentType.Id);
                CallPaymentAdded(order, paymentItem, args.vm);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// A null item means no payment of this type, so nothing happens. The id is recorded before
        /// the handler runs, so if the handler throws, the payment still counts as handled and is
        /// not retried. A null vm selects the two-argument overload.
        /// </summary>
        private void CallPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm = null)
        {
            if (paymentItem is not null)
            {
                if (_addedPaymentItemIds.Contains(paymentItem.Id))
                {
                    return;
                }
                _addedPaymentItemIds.Add(paymentItem.Id);
                if (vm is null)
                {
                    OnPaymentAdded(order, paymentItem);
                    return;
                }
                OnPaymentAdded(order, paymentItem, vm);
            }
        }

        /// <summary>
        /// Deletion is the pair of a ClickPaymentCustomData entry keyed by the type id's string
        /// form and no payment of that type left on the order. After notifying, the entry is set to
        /// null, so later changes to the same order do not report the deletion again.
        /// </summary>
        private void CallPaymentDeleted(IOrder order, IPaymentType paymentType)
        {
            var key = $"{paymentType.Id}";

            var hasPayment = order.Payments.Any(item => item.Type.Id == paymentType.Id);

            var value = order.GetExternalData<ClickPaymentCustomData>(key);
            if (value != null && hasPayment == false)
            {
                OnPaymentDeleted(order, paymentType);
                order.TrySetExternalData<ClickPaymentCustomData>(key, null, PluginContext.Operations);
            }
        }

        /// <summary>
        /// disposedValue makes repeat calls do nothing. Subscriptions are released only on the
        /// Dispose() path, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _subscriptions.Dispose();
                }

                disposedValue = true;
            }
        }

        ~CallCenterPaymentProcessorBase()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            // Cleanup is already done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}
