/*
 * Finds the PayMe payment types among the configured payment types, one by the payment system key
 * "paymepay" and one by the name "PayMe КЦ" compared case-insensitively. Both log and return null
 * when no type matches or the lookup fails, so callers have to check for null.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    public static class PayMeOperationServiceExtensions
    {
        public static IPaymentType GetPayMePaymentType(this IOperationService operationService)
        {
            try
            {
                // First throws when no type has this key; that exception is caught below and
                // turned into null.
                return operationService
                    .GetPaymentTypes()
                    .First(item => operationService.GetPaymentSystemKey(item) == "paymepay");
            }
            catch (Exception ex)
            {
                Log.Error(exception: ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }

        public static IPaymentType GetPayMeCallCenterPaymentType(this IOperationService operationService)
        {
            try
            {
                // Matches by display name, so renaming the payment type makes this return null.
                return operationService
                    .GetPaymentTypes()
                    .First(item => string.Equals(item.Name, "PayMe КЦ", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Error(exception: ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }
    }
}
