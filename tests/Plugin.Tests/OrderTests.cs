/*
 * Checks the order extensions on host-built orders made from World's menu products with known
 * prices. The first test covers the kitchen calls that start cooking and set kitchen screen
 * statuses. The second covers turning an order's items into a Click fiscal request and a PayMe
 * receipt detail, with the expected lines spelled out one by one.
 */
using System;
using System.Linq;
using Clients.PayMe.Enums;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Tests
{
    public class OrderTests
    {
        // DoCooking prints the new items and starts cooking them; DoKitchenScreenCooking sets
        // the kitchen items and the separate modifiers to Processing1.
        [Fact]
        public void KitchenCalls()
        {
            using var w = new World();
            var compound = new CompoundItem(
                new CompoundComponent(World.Salad, 15000m, new ModifierItem(World.Cheese, 1, 2000m, isSeparate: true)),
                new CompoundComponent(World.Plov, 25000m, new ModifierItem(World.Sauce, 1, 3000m, isSeparate: true)),
                1,
                new ModifierItem(World.Bread, 1, 4000m, isSeparate: true));
            // Of the four root items, the dish, the salad and the compound are cooking items and
            // the service is not, hence the three expected below.
            var order = w.Host.AddOrder(World.PlovDish(), new ProductItem(World.Salad, 1, 20000m), compound, new ServiceItem(World.Service, 10000m));
            // The kitchen order follows the order's items, so index 0 is the plov dish and index 2
            // is the compound.
            var kitchenOrder = w.Host.AddKitchenOrder(order.Id);

            order.DoCooking(w.Host.Operations);

            var cooking = w.Order(order.Id).Items.OfType<IOrderCookingItem>().ToList();
            Assert.Equal(3, cooking.Count);
            Assert.All(cooking, i => Assert.Equal(OrderItemStatus.CookingStarted, i.Status));
            // Starting cooking also stamps both the print time and the cooking start time.
            Assert.All(cooking, i => Assert.True(i.PrintTime != null && i.CookingStartTime != null));

            order.DoKitchenScreenCooking(w.Host.Operations);

            var plov = (IKitchenOrderProductItem)kitchenOrder.Items[0];
            Assert.All(kitchenOrder.Items, i => Assert.Equal(KitchenOrderItemProcessingStatus.Processing1, i.ProcessingStatus));
            // Of the plov dish's two modifiers, only the first moves to Processing1 and the second
            // stays Idle.
            Assert.Equal(new[] { KitchenOrderItemProcessingStatus.Processing1, KitchenOrderItemProcessingStatus.Idle },
                plov.Modifiers.Select(m => m.ProcessingStatus).ToArray());
            var kitchenCompound = (IKitchenOrderCompoundItem)kitchenOrder.Items[2];
            // Every compound modifier was built with isSeparate set to true, so common and
            // per-component modifiers all reach Processing1.
            Assert.All(kitchenCompound.CommonModifiers.Concat(kitchenCompound.PrimaryComponent.Modifiers).Concat(kitchenCompound.SecondaryComponent.Modifiers),
                m => Assert.Equal(KitchenOrderItemProcessingStatus.Processing1, m.ProcessingStatus));
        }

        // The fiscal request (Click) and the receipt detail (PayMe) from product, modifier, compound (split
        // and whole) and service items: menu codes, sums in hundredths, VAT within the price, the INN.
        [Fact]
        public void FiscalRequestAndReceiptDetail()
        {
            using var w = new World();
            var compound = new CompoundItem(
                new CompoundComponent(World.Salad, 15000m, new ModifierItem(World.Cheese, 1.000m, 2000.00m)),
                new CompoundComponent(World.Plov, 25000m),
                1,
                new ModifierItem(World.Sauce, 1, 3000m));
            // A compound with no secondary component yields one line, unlike the split one.
            var whole = new CompoundItem(new CompoundComponent(World.Salad, 15000m), null, 1);
            var order = w.Host.AddOrder(World.PlovDish(), compound, whole, new ServiceItem(World.Service, 10000m));
            // product, amount, sum in hundredths, VAT percent
            var expected = new[]
            {
                (World.Plov, 2, 5000000, 12), (World.Sauce, 1, 300000, 12), (World.Bread, 2, 800000, 0),
                (World.Salad, 1, 1500000, 12), (World.Plov, 1, 2500000, 12),
                (World.Sauce, 1, 300000, 12), (World.Cheese, 1, 200000, 12),
                (World.Salad, 1, 1500000, 12),
                (World.Service, 1, 1000000, 15),
            };

            // Lines come out in this order: the dish and its two modifiers, then the split
            // compound's two components, its common modifier and the first component's modifier,
            // then the whole compound, then the service. Prices are in hundredths, for example
            // sauce 3000 becomes 300000.
            var request = order.ToFiscalRequest("9000001");
            var detail = order.ToDetail(ReceiptType.Sell);

            // Cash is the total of all nine lines: 13100000, which is 131000.
            Assert.Equal(("9000001", 13100000), (request.PaymentId, request.Cash));
            // VAT is taken out of the price as round(price × rate / (100 + rate)). For example,
            // plov gives 5000000 × 12 / 112 = 535714, and the service gives 1000000 × 15 / 115 =
            // 130435. Every line carries World.Inn as its TIN.
            Assert.Equal(expected.Select(e => $"{e.Item1.Name} {World.Ikpu(e.Item1)} {World.Units(e.Item1)} {World.Package(e.Item1)} {e.Item3} {e.Item2} {e.Item4} {Math.Round(e.Item3 * e.Item4 / (100m + e.Item4))} {World.Inn}"),
                request.Items.Select(i => $"{i.Name} {i.Spic} {i.Units} {i.PackageCode} {i.Price} {i.Amount} {i.VatPercent} {i.Vat} {i.CommissionInfo.Tin}"));
            Assert.Equal(ReceiptType.Sell, detail.ReceiptType);
            // The PayMe detail has the same lines and values, without a VAT amount or TIN.
            Assert.Equal(expected.Select(e => $"{e.Item1.Name} {World.Ikpu(e.Item1)} {World.Units(e.Item1)} {World.Package(e.Item1)} {e.Item3} {e.Item2} {e.Item4}"),
                detail.Items.Select(i => $"{i.Title} {i.Code} {i.Units} {i.PackageCode} {i.Price} {i.Count} {i.VatPercent}"));
        }
    }
}
