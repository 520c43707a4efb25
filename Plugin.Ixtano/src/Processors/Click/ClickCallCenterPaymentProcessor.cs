/*
 * Registers a "Click КЦ" payment handler that charges delivery orders through Click. Adding the
 * payment to a delivery order starts a background task. The task checks the phone and whether the
 * order can be fiscalized, then creates a Click invoice keyed by the payment item id. It then
 * polls every 10 seconds until CheckClickPay reports payment or the configured wait runs out,
 * recording each failure as a delivery problem. On any other order, adding the payment only shows
 * an error, and deleting it reverses the Click payment stored on the order under the payment type
 * id.
 */
#region

using System;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;
using System.Threading.Tasks;
using Plugin.Ixtano.App.Processors.Base;
using Polly;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

#endregion

namespace Plugin.Ixtano.App.Processors.Click
{
    /// <summary>
    ///     Класс работы с производствами оплаты, КЦ безналичная оплаты через свой call-center.
    /// </summary>
    internal sealed class ClickCallCenterPaymentProcessor : CallCenterPaymentProcessorBase
    {
        public const string PaymentName = "Click КЦ";

        /// <inheritdoc />
        public sealed override string PaymentSystemName => PaymentName;

        #region Реализация IDisposable

        /// <summary>
        /// Returns null instead of throwing when construction fails. A license restriction is
        /// logged as "not registered"; any other exception is logged by its message.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable result = null;
            try
            {
                result = new ClickCallCenterPaymentProcessor();
                Log.Information("{ProcessorName} was registered.", nameof(ClickCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(ClickCallCenterPaymentProcessor));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            return result;
        }

        #endregion

        #region Методы обработчики

        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                ClickPay(deliveryOrder, paymentItem);
            }
            else
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
            }
        }

        /// <summary>
        /// Same flow as the overload above. Only the error for a non-delivery order differs: it
        /// goes to a popup of the given view manager.
        /// </summary>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                ClickPay(deliveryOrder, paymentItem);
            }
            else
            {
                vm.ShowErrorPopup(
                    $"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
            }
        }

        public override void OnPaymentDeleted(IOrder order, IPaymentType paymentType)
        {
            // The order is re-read by id, and its external data is looked up under the payment
            // type id. When nothing is stored there, there is no Click payment to reverse.
            var orderData = PluginContext.Operations.GetOrderById(order.Id)
                .GetExternalData<Models.ClickPaymentCustomData>(paymentType.Id.ToString());

            if (orderData == null)
            {
                return;
            }

            PluginContext.MerchantClient.PaymentReversal(orderData.PaymentId);
        }

        #endregion

        #region Вспомогательные методы

        /// <summary>
        ///     Метод обработки оплаты для доставки
        /// </summary>
        /// <param name="deliveryOrder"></param>
        /// <param name="paymentItem"></param>
        private void ClickPay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            // Runs off the calling thread, so the handler returns at once while the invoice and
            // the polling take up to the whole wait. Exceptions end the task and are only logged.
            Task.Run(() =>
            {
                try
                {
                    var phoneNumber = deliveryOrder.Phone;

                    if (string.IsNullOrWhiteSpace(phoneNumber))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            $"Отсутствует номер телефона, не возможно создать платеж.");
                        return;
                    }

                    if (!deliveryOrder.CanClickFiscalize())
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            $"Невозможно фискализировать данный заказ.");
                        return;
                    }

                    // The payment item's id becomes the Click merchant transaction id. False here
                    // covers transport failures and non-zero error codes alike.
                    if (!PluginContext.MerchantClient.CreateInvoice(phoneNumber, paymentItem.Sum, paymentItem.Id.ToString()))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            $"Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                        return;
                    }

                    if (!PayWait(deliveryOrder, paymentItem))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Время ожидания оплаты истекло.");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
            });
        }

        /// <summary>
        ///     Ожидание подтверждения об оплате
        /// </summary>
        /// <param name="deliveryOrder"></param>
        /// <param name="paymentItem"></param>
        private bool PayWait(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            // The retry count is the wait divided by the 10-second pause. For example, 5 minutes
            // gives 300 seconds and 30 retries, so up to 31 checks. A wait under 10 seconds gives
            // no retry and a single check.
            var waitSeconds = (int)TimeSpan.FromMinutes(
                    PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes)
                .TotalSeconds;
            var sleepTimeSpan = TimeSpan.FromSeconds(10);
            // Retries only while the check returns false; once the retries run out, the policy
            // returns that last false instead of throwing. Exceptions from the check pass through
            // the policy and reach ClickPay's catch.
            var policy = Policy.HandleResult<bool>(paid => !paid)
                .WaitAndRetry((int)(waitSeconds / sleepTimeSpan.TotalSeconds),
                    item => sleepTimeSpan,
                    (outcome, timeSpan, retryNumber, context) =>
                    {
                        // ignored
                    });

            return policy.Execute(() => paymentItem.CheckClickPay(deliveryOrder, PluginContext.Operations));
        }

        #endregion
    }
}
