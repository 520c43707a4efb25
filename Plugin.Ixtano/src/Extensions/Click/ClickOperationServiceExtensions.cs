using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.Click
{
    /// <summary>
    /// Методы расширения <see cref="IOperationService"/> для работы с платежной системой 'Click'
    /// </summary>
    public static class ClickOperationServiceExtensions
    {
        /// <summary>
        /// Получает тип оплаты платежной системы "Click"
        /// </summary>
        /// <param name="operationService"> Сервис взаимодействия с операциями системы </param>
        /// <returns></returns>
        public static IPaymentType GetClickPaymentType(this IOperationService operationService)
        {
            try
            {
                return operationService.GetPaymentTypes().First(item =>
                    operationService.GetPaymentSystemKey(item) == "clickpay");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Получает тип оплаты платежной системы "Click Колл центр"
        /// </summary>
        /// <param name="operationService"> Сервис взаимодействия с операциями системы </param>
        /// <returns></returns>
        public static IPaymentType GetClickCallCenterPaymentType(this IOperationService operationService)
        {
            try
            {
                return operationService.GetPaymentTypes().First(item =>
                    string.Equals(item.Name, "Click КЦ", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }
    }
}
