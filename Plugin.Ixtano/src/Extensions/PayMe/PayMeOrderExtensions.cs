/*
 * Converts an order into a PayMe receipt detail with one receipt item per product, component,
 * modifier or service, and uses that conversion as the test for whether the order can be
 * fiscalised. ToDetail sends each root item through RootItemToReceiptItems to a converter for its
 * kind; every converter ends in ProductToReceiptItem, which looks the product up in the menu
 * client for its Ikpu, package code and units. Failures along the chain become
 * FiscalizationException, so CanPayMeFiscalize only has to try the conversion and report whether
 * it succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.Ixtano.Models;
using Clients.PayMe.Enums;
using Clients.PayMe.Models;
using Plugin.Ixtano.App.Exceptions;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    public static class PayMeOrderExtensions
    {
        /// <summary>
        /// Builds a Sell receipt and discards it; a FiscalizationException gives false, and any
        /// other error is logged and also gives false.
        /// </summary>
        public static bool CanPayMeFiscalize(this IOrder order)
        {
            try
            {
                order.ToDetail(receiptType: ReceiptType.Sell);
                return true;
            }
            catch (FiscalizationException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(exception: ex, messageTemplate: ex.Message);
                return false;
            }
        }

        public static ReceiptDetail ToDetail(this IOrder order, ReceiptType receiptType)
        {
            // Receipt items follow the order's item order, each root item expanded in place.
            var items = order
                .Items
                .SelectMany(RootItemToReceiptItems)
                .ToList();

            return new ReceiptDetail
            {
                ReceiptType = receiptType,
                Items = items
            };
        }

        /// <summary>
        /// Price comes from the line's ResultSum, not a unit price, multiplied by 100: a ResultSum
        /// of 12.50 becomes 1250 before TryToIntParse. A null tax percent gives VatPercent 0.
        /// </summary>
        private static ReceiptItem ProductToReceiptItem(Guid productId, decimal resultSum, decimal? taxPercent,
            decimal amount)
        {
            try
            {
                var product = PluginContext
                    .MenuItemsClient
                    .GetProduct(productId);
                // A product missing from the menu client blocks fiscalisation of the whole order.
                if (product == null)
                    throw new FiscalizationException();

                var vatPercent = taxPercent != null ? taxPercent.Value.TryToIntParse() : 0;

                return new ReceiptItem
                {
                    Code = product.Ikpu,
                    Count = amount.TryToIntParse(),
                    Title = product.Name,
                    Units = product.Units.TryToUlongParse(),
                    PackageCode = product.PackageCode,
                    Price = (resultSum * 100).TryToIntParse(),
                    VatPercent = vatPercent
                };
            }
            catch (FiscalizationException)
            {
                // Rethrown unchanged so it is not logged again as an unexpected error.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, including a failed number conversion, is logged and reported as
                // FiscalizationException.
                Log.Error(exception: ex, messageTemplate: ex.Message);
                throw new FiscalizationException();
            }
        }

        private static ReceiptItem ModifierItemToReceiptItem(IOrderModifierItem item)
        {
            return ProductToReceiptItem(
                productId: item.Product.Id,
                resultSum: item.ResultSum,
                taxPercent: item.Product.TaxPercent,
                amount: item.Amount);
        }

        private static IEnumerable<ReceiptItem> ProductItemToReceiptItems(IOrderProductItem productItem)
        {
            // Select is lazy, so these conversions run only when ToDetail calls ToList, outside
            // RootItemToReceiptItems' try; ProductToReceiptItem already converts its own errors,
            // so they still surface as FiscalizationException.
            var items = productItem
                .AssignedModifiers
                .Select(ModifierItemToReceiptItem);

            // The product line comes first, followed by its modifiers; Union drops any item equal
            // to an earlier one under ReceiptItem's equality.
            return new List<ReceiptItem>
                {
                    ProductToReceiptItem(
                        productId: productItem.Product.Id,
                        resultSum: productItem.ResultSum,
                        taxPercent: productItem.Product.TaxPercent,
                        amount: productItem.Amount)
                }
                .Union(items);
        }

        private static IEnumerable<ReceiptItem> CompoundItemToReceiptItems(IOrderCompoundItem compoundItem)
        {
            // Unlike the secondary component, the primary component is assumed to be present.
            var primaryComponentMods = compoundItem
                .PrimaryComponent
                .Modifiers
                .Select(ModifierItemToReceiptItem);
            // A missing secondary component contributes no modifier lines.
            var secondaryComponentMods = compoundItem
                .SecondaryComponent
                ?.Modifiers
                .Select(ModifierItemToReceiptItem) ?? Enumerable.Empty<ReceiptItem>();

            // Modifier lines run common first, then primary, then secondary, with Union removing
            // equal items.
            var items = compoundItem
                .CommonModifiers
                .Select(ModifierItemToReceiptItem)
                .Union(primaryComponentMods)
                .Union(secondaryComponentMods);

            // Both halves use the compound item's Amount together with their own ResultSum and
            // product.
            var components = new List<ReceiptItem>
                {
                    ProductToReceiptItem(
                        productId: compoundItem.PrimaryComponent.Product.Id,
                        resultSum: compoundItem.PrimaryComponent.ResultSum,
                        taxPercent: compoundItem.PrimaryComponent.Product.TaxPercent,
                        amount: compoundItem.Amount)
                };
            // A whole (not split) compound item has no secondary component.
            if (compoundItem.SecondaryComponent != null)
            {
                components.Add(ProductToReceiptItem(
                    productId: compoundItem.SecondaryComponent.Product.Id,
                    resultSum: compoundItem.SecondaryComponent.ResultSum,
                    taxPercent: compoundItem.SecondaryComponent.Product.TaxPercent,
                    amount: compoundItem.Amount));
            }

            // Component lines come before all modifier lines.
            return components.Union(items);
        }

        /// <summary>
        /// A service always counts as one unit, with its whole ResultSum as the price.
        /// </summary>
        private static IEnumerable<ReceiptItem> ServiceItemToReceiptItems(IOrderServiceItem serviceItem)
        {
            return new List<ReceiptItem>
                {
                    ProductToReceiptItem(
                        productId: serviceItem.Service.Id,
                        resultSum: serviceItem.ResultSum,
                        taxPercent: serviceItem.Service.TaxPercent,
                        amount: 1)
                };
        }

        private static IEnumerable<ReceiptItem> RootItemToReceiptItems(IOrderRootItem orderItem)
        {
            try
            {
                // Unknown root item kinds are logged and skipped rather than failing
                // fiscalisation.
                switch (orderItem)
                {
                    case IOrderProductItem productItem:
                        return ProductItemToReceiptItems(productItem);

                    case IOrderCompoundItem compoundItem:
                        return CompoundItemToReceiptItems(compoundItem);

                    case IOrderServiceItem serviceItem:
                        return ServiceItemToReceiptItems(serviceItem);

                    default:
                        Log.Warning(messageTemplate: "Был обнаружен необработанный наследник IOrderRootItem: {Type}",
                            orderItem.GetType());
                        return Enumerable.Empty<ReceiptItem>();
                }
            }
            catch (FiscalizationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(exception: ex, messageTemplate: ex.Message);
                // Wrapping keeps every failure in the chain the single exception type that
                // CanPayMeFiscalize expects.
                throw new FiscalizationException();
            }
        }
    }
}
