/*
 * Stores and reads typed JSON payloads in an order's external data under a string key.
 * SetExternalData wraps the data in OrderExternalData, serialises it unindented and submits it
 * through an edit session on the given operation service; GetExternalData reads the key back and
 * deserialises it. TrySetExternalData adds fallbacks on top: it first uses the supplied service,
 * after a RemotingException it uses PluginContext.Operations, and when the order stays locked it
 * writes through the order open in the editor. EntityAlreadyInUseException is retried 20 times, 5
 * seconds apart, before any fallback.
 */
using Newtonsoft.Json;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Models;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using System;

namespace Plugin.Ixtano.App.Extensions.Order
{
    public static class OrderExternalDataExtensions
    {
        public static IOrder TrySetExternalData<T>(this IOrder order, string key, T data,
            IOperationService operationService)
        {
            // A null order is returned unchanged and nothing is written.
            if (order == null)
                return order;

            // Captured by the lambdas so that error logs show the last payload built; it stays
            // null in logs if no attempt got that far.
            OrderExternalData<T> externalData = null;

            var retryPolicy =
                Policy
                    .Handle<EntityAlreadyInUseException>()
                    .WaitAndRetry(20,
                        item => TimeSpan.FromSeconds(5),
                        (ex, timeSpan, retryNumber, context) =>
                        {
                            Log.Information(messageTemplate:
                                "Set external data failed. ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}.",
                                ex.GetType(), ex.Message,
                                timeSpan, retryNumber);
                        });

            // Last resort when the order is locked: writes through the order currently open in the
            // editor, using that edit's operation service (arg.Item2). NotSupportedException is
            // only logged, so the caller returns normally with nothing stored; any other error is
            // logged and rethrown.
            void EditCurrentOrder()
            {
                try
                {
                    PluginContext.Operations.TryEditCurrentOrder(arg =>
                    {
                        externalData = order.SetExternalData(key, data, arg.Item2);
                    });
                }
                catch (NotSupportedException ex)
                {
                    Log.Information("External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex.Message);
                    throw;
                }
            }

            try
            {
                //сначала ищем открытый заказ, т.к. не факт что все успело уйти на сервер, 
                //но уже удалился с кухонного экрана
                retryPolicy.Execute(() =>
                {
                    externalData = order.SetExternalData(key, data, operationService);
                });
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                try
                {
                    //заказ не найден в открытых заказах, значит уже ушел на сервер
                    retryPolicy.Execute(() =>
                    {
                        // Same write, retried the same way, through the global operations service.
                        externalData = order.SetExternalData(key, data, PluginContext.Operations);
                    });
                }
                catch (EntityAlreadyInUseException)
                {
                    // Still locked after all retries on this path, so fall back to the open
                    // editor.
                    EditCurrentOrder();
                }
            }
            catch (EntityAlreadyInUseException)
            {
                // Locked through all 20 retries on the supplied service: fall back to the open
                // editor.
                EditCurrentOrder();
            }
            catch (Exception ex)
            {
                // Only errors from the first attempt reach here; errors thrown inside the
                // RemotingException branch, other than EntityAlreadyInUseException, leave the
                // method without this log.
                Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex.Message);
                throw;
            }

            // Returns the reference that was passed in, not a refreshed version.
            return order;
        }

        public static OrderExternalData<T> SetExternalData<T>(this IOrder order, string key, T data,
            IOperationService operationService)
        {
            if (order == null)
                return null;

            // Re-read so the edit session targets the latest version of the order.
            order = order.GetCurrentVersion();

            var externalData = new OrderExternalData<T> { Data = data };

            var json = externalData.ToJson(Formatting.None);
            var editSession = operationService.CreateEditSession();
            editSession.AddOrderExternalData(dataKey: key, value: json, isCheckExternalData: true,
                order: order);
            // Nothing is stored until SubmitChanges runs on the same operation service that
            // created the session.
            editSession.SubmitChanges(operationService);

            Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", order.Number, order.Id, key, externalData);

            return externalData;
        }

        public static T GetExternalData<T>(this IOrder order, string key)
        {
            // A missing key falls back to "{}", so Data comes back as default(T).
            var externalData =
                (PluginContext.Operations.TryGetOrderExternalDataByKey(order: order, key: key) ?? "{}")
                .FromJson<OrderExternalData<T>>();

            return externalData.Data;
        }
    }
}
