/*
 * Turns an order into a fiscalization request for the Click merchant service, and checks whether
 * such a request can be built. ToFiscalRequest looks up the organization for the host terminal,
 * then dispatches each root item by kind. Each product, compound component, modifier and service
 * becomes one FiscalItem through ProductToFiscalItem. That method converts every non-fiscal
 * failure into FiscalizationException, so callers see a single exception type for "cannot
 * fiscalize".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.Ixtano.Models;
using Clients.Click.Models;
using Plugin.Ixtano.App.Exceptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.Click
{
    public static class ClickOrderExtensions
    {
        /// <summary>
        /// Does a dry run of ToFiscalRequest with no payment id. It does the same organization and
        /// product lookups, and turns any failure into false.
        /// </summary>
        public static bool CanClickFiscalize(this IOrder order)
        {
            try
            {
                order.ToFiscalRequest(null);
                return true;
            }
            catch (FiscalizationException)
            {
                return false;
            }
            catch (Exception e)
            {
                // Only unexpected exceptions are logged; a FiscalizationException just means the
                // order cannot be fiscalized.
                Log.Error(e, e.Message);
                return false;
            }
        }

        public static FiscalRequest ToFiscalRequest(this IOrder order, string paymentId)
        {
            var terminalId = PluginContext.Operations.GetHostTerminal().Id;
            // The organization is found by the host terminal's id as a string. A null result stops
            // the whole request, because every item needs the organization's INN.
            var organization = PluginContext.OrganizationClient.GetOrganization(terminalId.ToString());
            if (organization == null)
            {
                throw new FiscalizationException();
            }

            // ToList forces the per-item sequences, so the deferred modifier conversions run here.
            // The request is complete or an exception has been thrown before it returns.
            var fiscalItems = order.Items.SelectMany(item => RootItemToFiscalItems(item, organization)).ToList();
            // Cash is the order total in hundredths, truncated by the int cast: 150.257 becomes
            // 15025.
            return new FiscalRequest()
            {
                Cash = (int)(order.ResultSum * 100),
                PaymentId = paymentId,
                Items = fiscalItems
            };
        }

        /// <summary>
        /// Builds one fiscal line from a product id and the line's figures. Price is the line's
        /// ResultSum in hundredths, not a unit price, and Amount is passed separately.
        /// </summary>
        private static FiscalItem ProductToFiscalItem(Guid productId, decimal resultSum, decimal? taxPercent, decimal amount, OrganizationDto organization)
        {
            try
            {
                var product = PluginContext.MenuItemsClient.GetProduct(productId);
                if (product == null)
                {
                    throw new FiscalizationException();
                }
                // A product with no tax percent gets VAT 0, which also makes Vat zero below.
                var vatPercent = taxPercent.HasValue ? taxPercent.Value.TryToIntParse() : 0;
                // Vat is extracted from a VAT-inclusive sum: ResultSum 112 at 12% gives 11200 * 12
                // / 112 = 1200 hundredths. Every line carries the organization's INN as the
                // commission TIN.
                var fiscalItem = new FiscalItem
                {
                    Name = product.Name,
                    Spic = product.Ikpu,
                    Units = product.Units.TryToUlongParse(),
                    PackageCode = product.PackageCode,
                    Price = (resultSum * 100).TryToUlongParse(),
                    Amount = amount.TryToUlongParse(),
                    VatPercent = vatPercent,
                    Vat = (resultSum * 100 * vatPercent / (100 + vatPercent)).TryToUlongParse(),
                    CommissionInfo = new CommissionInfo()
                    {
                        Tin = organization.Inn
                    }
                };
                return fiscalItem;
            }
            catch (FiscalizationException)
            {
                // Rethrown unchanged so a missing product is not logged as an unexpected error.
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                // Any other failure, such as from the menu lookup or a conversion, is logged and
                // reported as FiscalizationException.
                throw new FiscalizationException();
            }
        }

        private static FiscalItem ModifierItemToFiscalItem(IOrderModifierItem item, OrganizationDto organization)
        {
            return ProductToFiscalItem(item.Product.Id, item.ResultSum, item.Product.TaxPercent, item.Amount, organization);
        }

        private static IEnumerable<FiscalItem> ProductItemToFiscalItems(IOrderProductItem productItem, OrganizationDto organization)
        {
            // Select is deferred, so modifier conversion happens only when the result is
            // enumerated, after this method and its caller's try block have returned.
            var modifiers = productItem.AssignedModifiers.Select(item => ModifierItemToFiscalItem(item, organization));
            var fiscalProductItem = new List<FiscalItem>
            {
                ProductToFiscalItem(productItem.Product.Id, productItem.ResultSum, productItem.Product.TaxPercent, productItem.Amount, organization)
            };
            // Union yields the product line first, then the modifiers, and leaves out any item
            // that compares equal to one already yielded.
            return fiscalProductItem.Union(modifiers);
        }

        private static IEnumerable<FiscalItem> CompoundItemToFiscalItems(IOrderCompoundItem compoundItem, OrganizationDto organization)
        {
            // A split compound item has modifiers on each half as well as common ones. The
            // secondary half is null for a whole item, so it falls back to an empty sequence.
            var primaryComponentModifiers = compoundItem.PrimaryComponent.Modifiers.Select(item => ModifierItemToFiscalItem(item, organization));
            var secondaryComponentModifiers = compoundItem.SecondaryComponent?.Modifiers.Select(item => ModifierItemToFiscalItem(item, organization)) ?? Enumerable.Empty<FiscalItem>();
            var commonModifiers = compoundItem.CommonModifiers.Select(item => ModifierItemToFiscalItem(item, organization));
            var allModifiers = commonModifiers.Union(primaryComponentModifiers).Union(secondaryComponentModifiers);

            // Both halves use the compound item's Amount but their own ResultSum and tax percent.
            var compoundComponents = new List<FiscalItem>
            {
                ProductToFiscalItem(compoundItem.PrimaryComponent.Product.Id, compoundItem.PrimaryComponent.ResultSum, compoundItem.PrimaryComponent.Product.TaxPercent, compoundItem.Amount, organization)
            };
            // A whole (not split) compound item has no secondary component.
            if (compoundItem.SecondaryComponent != null)
            {
                compoundComponents.Add(ProductToFiscalItem(compoundItem.SecondaryComponent.Product.Id, compoundItem.SecondaryComponent.ResultSum, compoundItem.SecondaryComponent.Product.TaxPercent, compoundItem.Amount, organization));
            }
            // Component lines come before all modifiers; the common modifiers come first among the
            // modifiers.
            return compoundComponents.Union(allModifiers);
        }

        private static IEnumerable<FiscalItem> ServiceItemToFiscalItems(IOrderServiceItem serviceItem, OrganizationDto organization)
        {
            var serviceFiscalItems = new List<FiscalItem>
            {
                ProductToFiscalItem(serviceItem.Service.Id, serviceItem.ResultSum, serviceItem.Service.TaxPercent, 1, organization)
            };
            return serviceFiscalItems;
        }

        private static IEnumerable<FiscalItem> RootItemToFiscalItems(IOrderRootItem orderItem, OrganizationDto organization)
        {
            try
            {
                if (orderItem is IOrderProductItem productItem)
                {
                    return ProductItemToFiscalItems(productItem, organization);
                }
                if (orderItem is IOrderCompoundItem compoundItem)
                {
                    return CompoundItemToFiscalItems(compoundItem, organization);
                }
                if (orderItem is IOrderServiceItem serviceItem)
                {
                    return ServiceItemToFiscalItems(serviceItem, organization);
                }
                // An unknown item kind is logged and yields no fiscal lines, so it is left out of
                // the request rather than failing it.
                Log.Warning("Был обнаружен необработанный наследник IOrderRootItem: {Type}", orderItem.GetType());
                return new List<FiscalItem>();
            }
            catch (FiscalizationException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                // Exceptions raised here while dispatching are logged and wrapped. Failures in the
                // deferred modifier projections surface later, during enumeration.
                throw new FiscalizationException();
            }
        }
    }
}
