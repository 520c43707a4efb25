/*
 * Extension methods on orders that re-read the order before acting on it, flag a delivery problem
 * with retries, and move order items into cooking either on the kitchen screen or by printing and
 * then starting cooking. GetCurrentVersion is the shared step: SetDeliveryProblem and DoCooking
 * call it right before each front API operation, so they act on the latest stored version and not
 * on the snapshot passed in. DoKitchenScreenCooking works on the kitchen order matched by the base
 * order id and sets one status on its items and separate modifiers in a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.Order
{
    public static class OrderExtensions
    {
        /// <summary>
        /// Looks the order up again by its id; a null order is looked up with Guid.Empty instead of
        /// throwing here.
        /// </summary>
        public static IOrder GetCurrentVersion(this IOrder order)
        {
            return PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
        }

        public static IOrder SetDeliveryProblem(this IOrder order, IOperationService operationService, string comment)
        {
            // The policy retries only while an attempt returns false, which happens only after
            // EntityAlreadyInUseException, waiting 2 seconds each time for up to 120 retries
            // (about four minutes). When retries run out, Execute returns the last false result
            // without throwing.
            Policy
                .HandleResult<bool>(succeeded => !succeeded)
                .WaitAndRetry(120, item => TimeSpan.FromSeconds(2.0),
                    (response, timeSpan, retryNumber, ctx) =>
                    {
                    })
                .Execute(() =>
                {
                    try
                    {
                        // Reassigning order inside the lambda makes the method return the version
                        // fetched on the last attempt.
                        order = GetCurrentVersion(order);
                        operationService.SetDeliveryProblem(comment, order);
                        return true;
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        // Raised while the order is open in an editor; returning false schedules
                        // another attempt two seconds later.
                        PluginContext.Operations.AddWarningMessage(
                            "Заказ был помечен как проблемный, пожалуйста закройте окно редактора, для завершения операции.",
                            TimeSpan.FromSeconds(2));
                        return false;
                    }
                    catch (Exception e)
                    {
                        Log.Error(exception: e, messageTemplate: e.Message);
                        // Any other error is logged and counted as finished, so retrying stops and
                        // the order is still returned.
                        return true;
                    }
                });
            return order;
        }

        public static void DoKitchenScreenCooking(this IOrder order, IOperationService operationService)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // The first kitchen order whose BaseOrderId equals the order id is used; without one
            // the method only logs and returns.
            var kitchenOrders = operationService.GetKitchenOrders();
            var kitchenOrder =
                kitchenOrders.FirstOrDefault(item => item.BaseOrderId.Equals(order.Id));
            if (kitchenOrder == null)
            {
                Log.Information("Заказ {OrderNum}:{OrderId} не был найден на кухонном экране.",
                    order.Number, order.Id);
                return;
            }

            // Collects modifiers shown separately on the kitchen screen. Product items give their
            // own modifiers. Compound items give common modifiers plus those of the primary and
            // secondary components, and a missing component adds an empty list. Any other item
            // type throws NotSupportedException, which aborts the whole call.
            var separateModifierItems =
                kitchenOrder
                    .Items
                    .SelectMany(item =>
                    {
                        switch (item)
                        {
                            case IKitchenOrderProductItem orderCookingItem:
                                return orderCookingItem.Modifiers;
                            case IKitchenOrderCompoundItem compoundItem:
                                return compoundItem.CommonModifiers?.Concat(
                                        compoundItem.PrimaryComponent?.Modifiers ??
                                        new List<IKitchenOrderModifierItem>())
                                    .Concat(
                                        compoundItem.SecondaryComponent?.Modifiers ??
                                        new List<IKitchenOrderModifierItem>());
                            default:
                                throw new NotSupportedException();
                        }
                    })
                    .Where(item => item.IsSeparate)
                    .Where(item => !item.Deleted)
                    .ToList();

            // Every non-deleted item is taken, whatever its current processing status.
            var cookingItems =
                kitchenOrder
                    .Items
                    .Where(item => !item.Deleted)
                    .ToList();

            // Items and separate modifiers are switched to Processing1 together in one operation.
            operationService.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, cookingItems, separateModifierItems,
                KitchenOrderItemProcessingStatus.Processing1);
        }

        public static void DoCooking(this IOrder order, IOperationService operationService)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var credentials = PluginContext.Credentials;

            // Only items still in Added status are printed; printing is skipped when there are
            // none.
            var printItems =
                order
                    .Items
                    .OfType<IOrderCookingItem>()
                    .Where(item => item.Status == OrderItemStatus.Added)
                    .ToList();

            if (printItems.Any())
                operationService.PrintOrderItems(credentials, order, printItems);

            // Re-read after printing so that PrintTime and Status reflect the print just done.
            order = GetCurrentVersion(order);

            // Picks items that are printed but not yet started, with status at or below
            // PrintedNotCooking in the enum's order.
            var cookingItems =
                order
                    .Items
                    .OfType<IOrderCookingItem>()
                    .Where(item => item.PrintTime != null)
                    .Where(item => item.CookingStartTime == null)
                    .Where(item => item.Status <= OrderItemStatus.PrintedNotCooking)
                    .ToList();

            if (cookingItems.Any())
            {
                // Re-read once more right before starting, so the call uses the newest version.
                order = GetCurrentVersion(order);
                operationService.StartProductsCooking(credentials, order, cookingItems);
            }
        }
    }
}
