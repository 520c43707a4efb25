/*
 * Confirms a PayMe payment by asking the receipt client for the receipt's state and, on success,
 * stores the phone and receipt id in the order's external data in the background. The result is
 * true only when the state is Success; a missing result, any other state or an exception gives
 * false. The background save never changes the returned value, and its errors are only logged.
 */
using System;
using System.Threading.Tasks;
using Clients.PayMe.Enums;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    public static class PayMePaymentItemExtensions
    {
        public static bool CheckPayMePay(this IPaymentItem paymentItem, IOrder order, string receiptId)
        {
            try
            {
                // A null response, data or result at any level gives false.
                var payMeResult = PluginContext
                    .ReceiptClient
                    .CheckReceipt(receiptId)
                    ?.Data
                    ?.Result;
                if (payMeResult == null)
                    return false;

                if (payMeResult.State == ReceiptState.Success)
                {
                    // Runs without being awaited, so the caller gets true before the data is
                    // stored, and TrySetExternalData's retries cannot block the payment check.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            // The phone is first read from data stored under the payment item id;
                            // for delivery orders the delivery phone replaces it.
                            var phone = order.GetExternalData<PayMePaymentCustomData>(key: paymentItem.Id.ToString())
                                ?.Phone;
                            if (order is IDeliveryOrder deliveryOrder)
                                phone = deliveryOrder.Phone;
                            // The new record is stored under the payment type id, a different key
                            // from the payment item id the phone was read from.
                            order.TrySetExternalData(key: paymentItem.Type.Id.ToString(),
                                new PayMePaymentCustomData { Phone = phone, ReceiptId = receiptId },
                                PluginContext.Operations);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(exception: ex, "Не удалось сохранить данные о платеже: {ErrorMessage}",
                                ex.Message);
                        }
                    });
                    return true;
                }

                return false;
            }
            catch (EntityAlreadyInUseException)
            {
                // Shown for ten seconds when the order is locked by an open editor; the payment is
                // then reported as not confirmed.
                PluginContext.Operations.AddErrorMessage(
                    "Не удается завершить оплату заказа, пожалуйста закройте окно редактора.", TimeSpan.FromSeconds(10));
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(exception: ex, messageTemplate: ex.Message);
                return false;
            }
        }
    }
}
