/*
 * Handles PayMe payments added to call-center delivery orders without blocking the caller. Adding
 * the payment to a delivery order starts a background task. That task creates a PayMe receipt for
 * the payment sum, texts the pay link to the order's phone, and then polls until the receipt is
 * paid or the configured wait runs out. Failures along that path are written onto the order as a
 * delivery problem, not thrown. Payments added to any other kind of order only produce an error
 * message, and deleting the payment cancels the stored receipt.
 */
using Clients.PayMe.Enums;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Processors.Base;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Threading.Tasks;

namespace Plugin.Ixtano.App.Processors.PayMe
{
    internal sealed class PayMeCallCenterPaymentProcessor : CallCenterPaymentProcessorBase
    {
        /// <summary>
        /// Used as this payment system's name and also quoted by PayMePaymentProcessor in the error
        /// that points delivery orders to this payment type.
        /// </summary>
        public const string PaymentName = "PayMe КЦ";

        public override string PaymentSystemName => PaymentName;

        /// <summary>
        /// Returns null when construction throws, so callers must tolerate a missing processor; a
        /// LicenseRestrictionException is logged as a failed registration and any other exception
        /// is logged with its message.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable result = null;

            try
            {
                result = new PayMeCallCenterPaymentProcessor();
                Log.Information("{ProcessorName} was registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException e)
            {
                Log.Error(e, "{ProcessorName} was not registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Only delivery orders go on, and the call returns at once because PayMePay does its work
        /// on a background task. Any other order gets an error message in the operations log, and
        /// this method leaves the payment item on the order.
        /// </summary>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem)
        {
            switch (order)
            {
                case IDeliveryOrder deliveryOrder:
                    PayMePay(deliveryOrder, paymentItem);
                    break;
                default:
                    PluginContext.Operations.AddErrorMessage($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
                    break;
            }
        }

        /// <summary>
        /// Same dispatch as the overload above, except that the error for a non-delivery order is
        /// shown as a popup through the supplied view manager.
        /// </summary>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            switch (order)
            {
                case IDeliveryOrder deliveryOrder:
                    PayMePay(deliveryOrder, paymentItem);
                    break;
                default:
                    vm.ShowErrorPopup($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
                    break;
            }
        }

        public override void OnPaymentDeleted(IOrder order, IPaymentType paymentType)
        {
            // The order is read again by Id, and its external data is looked up under the payment
            // type's Id string; the ReceiptId found there is the receipt that gets cancelled.
            var currentOrder = PluginContext.Operations.GetOrderById(order.Id);
            var customData = currentOrder.GetExternalData<Models.PayMePaymentCustomData>(paymentType.Id.ToString());
            PluginContext.ReceiptClient.CancelReceipt(customData.ReceiptId);
        }

        /// <summary>
        /// The whole flow runs on a thread-pool task that nothing awaits, so exceptions inside it
        /// are only logged and never reach the caller.
        /// </summary>
        private void PayMePay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            Task.Run(() =>
            {
                try
                {
                    // A phone number is required because the pay link reaches the customer only by
                    // SMS in this flow.
                    if (string.IsNullOrWhiteSpace(deliveryOrder.Phone))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Отсутствует номер телефона, не возможно создать платеж.");
                        return;
                    }

                    if (!deliveryOrder.CanPayMeFiscalize())
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Невозможно фискализировать данный заказ.");
                        return;
                    }

                    // The receipt is keyed by the order Id and carries the payment item's sum and
                    // the order's sell details. A null anywhere in the response chain leaves
                    // receipt null and falls through to the generic failure below.
                    var receipt = PluginContext.ReceiptClient.CreateReceipt(deliveryOrder.Id.ToString(), paymentItem.Sum, deliveryOrder.ToDetail(ReceiptType.Sell))?.Data?.Result?.Receipt;
                    if (receipt is { State: ReceiptState.Ok })
                    {
                        // Comparing with != true treats a null response the same as an explicit
                        // failure.
                        if (PluginContext.ReceiptClient.SendSmsInvoice(receipt.Id, deliveryOrder.Phone)?.Data?.Result?.Success != true)
                        {
                            deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Отправить ссылку на номер не удалось.");
                            return;
                        }

                        // Blocks this background task until the receipt is paid or the wait ends;
                        // a successful payment sets no delivery problem.
                        if (!PayWait(deliveryOrder, paymentItem, receipt.Id))
                        {
                            deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Время ожидания оплаты истекло.");
                        }

                        return;
                    }

                    deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
            });
        }

        /// <summary>
        /// Repeats the CheckPayMePay poll with a fixed 10-second pause while it returns false and
        /// gives back the last result. For a 5-minute setting, 300 seconds / 10 = 30 retries, so up
        /// to 31 checks over about 300 seconds. A setting under 10 seconds gives 0 retries and a
        /// single check, and integer division drops any remainder.
        /// </summary>
        private bool PayWait(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem, string receiptId)
        {
            var timeOut = (int)TimeSpan.FromMinutes(PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes).TotalSeconds;
            var sleepTimeSpan = TimeSpan.FromSeconds(10);
            var repeats = timeOut / (int)sleepTimeSpan.TotalSeconds;
            return Policy
                .HandleResult<bool>(paid => !paid)
                .WaitAndRetry(repeats, _ => sleepTimeSpan, (outcome, timeSpan, retryNumber, context) => { })
                .Execute(() => paymentItem.CheckPayMePay(deliveryOrder, receiptId));
        }
    }
}
