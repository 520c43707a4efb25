using System;
using System.Threading.Tasks;
using Clients.Click.Enums;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.Click
{
    public static class ClickPaymentItemExtensions
    {
        /// <summary>
        /// Проверяет что оплата была произведенна
        /// </summary>
        /// <param name="paymentItem"> Объект оплаты заказа </param>
        /// <param name="order"> Класс с информацией о чеке и методами работы с ним </param>
        /// <param name="operationService"> Сервис взаимодействия с операциями системы </param>
        /// <returns>
        /// <b>true</b> Если платеж успешно создан и получен из вне;
        /// <b>false</b> Если платеж не прошёл или получить его статус не удалось.
        /// </returns>
        public static bool CheckClickPay(this IPaymentItem paymentItem, IOrder order, IOperationService operationService)
        {
            try
            {
                var resp = PluginContext.MerchantClient.GetPaymentStatus(paymentItem.Id.ToString());
                if (resp == null)
                {
                    return false;
                }
                if (resp.PaymentStatus != PaymentStatus.Success)
                {
                    return false;
                }
                Task.Run(() =>
                {
                    try
                    {
                        var phone = order.GetExternalData<ClickPaymentCustomData>(paymentItem.Id.ToString())?.Phone;
                        if (order is IDeliveryOrder deliveryOrder)
                        {
                            phone = deliveryOrder.Phone;
                        }
                        order.TrySetExternalData(paymentItem.Type.Id.ToString(), new ClickPaymentCustomData
                        {
                            PaymentId = resp.PaymentId,
                            Phone = phone
                        }, operationService);

                        var fiscalResult = PluginContext.MerchantClient.PaymentFiscalization(order.ToFiscalRequest(resp.PaymentId));
                        Log.Information("Fiscalization request from 'click' service? return {FiscalResult}", fiscalResult);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Не удалось сохранить данные о платеже: {ErrorMessage}", ex.Message);
                    }
                });
                return true;
            }
            catch (EntityAlreadyInUseException)
            {
                PluginContext.Operations.AddErrorMessage("Не удается завершить оплату заказа, пожалуйста закройте окно редактора.", TimeSpan.FromSeconds(10));
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }

    }
}
