/*
 * Drives the call-center payment types end to end through World, which runs the started plug-in
 * against stub Click, PayMe and Ixtano servers. A test adds orders and payments on the host, then
 * checks what the plug-in sends to the stubs and what it writes back as order external data or
 * delivery problems. The plug-in reacts to notifications on its own, so most results are polled
 * with World.WaitFor rather than read at once. Each test builds and disposes its own World.
 */
using System;
using System.Linq;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Stubs.Servers;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The call-center payment types, watched by the started plug-in through order notifications.</summary>
    public class CallCenterTests
    {
        // Click КЦ on a delivery order: invoice to the order's phone, the guest pays, payment
        // data and fiscal items; removing the paid payment reverses it.
        [Fact]
        public void ClickCallCenter()
        {
            using var w = new World();
            var type = w.Host.PaymentType("Click КЦ");
            // The invoice amount of 71000 checked below is this order's ResultSum: the plov dish's
            // 61000 plus this 10000 service item.
            var order = w.Host.AddDeliveryOrder(World.Phone, World.PlovDish(), new ServiceItem(World.Service, 10000m));
            var item = w.Host.AddPayment(order.Id, type, order.ResultSum);

            // The invoice comes only after the plug-in handles the payment notification, so it is
            // polled. Its MerchantTransId is the payment item's id.
            var invoice = World.WaitFor(() => w.Click.Invoices.SingleOrDefault(), "the invoice");
            Assert.Equal((World.Phone, 71000m, item.Id.ToString()), (invoice.PhoneNumber, invoice.Amount, invoice.MerchantTransId));
            World.GuestPays(w.Click.PayUrl(invoice.MerchantTransId, invoice.Amount));

            // Once the guest has paid, the data is stored under the payment type's id, not the
            // item's. The 40 widens the wait limit for this step.
            var saved = World.WaitFor(() => w.Data<ClickPaymentCustomData>(order.Id, type.Id.ToString()), "the payment data", 40);
            var payment = Assert.Single(w.Click.Payments);
            Assert.Equal((payment.PaymentId.ToString(), World.Phone), (saved.PaymentId, saved.Phone));
            var fiscal = World.WaitFor(() => w.Click.FiscalSubmissions.SingleOrDefault(), "the fiscal items");
            // ReceivedEcash is 71000 in hundredths, so 7100000. The four items are the dish's
            // three fiscal lines plus the service.
            Assert.Equal((payment.PaymentId, 7100000L, 4), (fiscal.PaymentId, fiscal.ReceivedEcash, fiscal.Items.Count));
            Assert.All(fiscal.Items, i => Assert.Equal(World.Inn, (string)i["CommissionInfo"]["TIN"]));
            // A null ProblemComment means the delivery was given no problem along the way.
            Assert.Null(w.Delivery(order.Id).ProblemComment);

            // Removing the payment after it was paid is what leads to the reversal of that Click
            // payment id.
            w.Host.RemovePayment(order.Id, item.Id);

            World.WaitFor(() => w.Click.Reversals.Contains(payment.PaymentId), "the reversal");
        }

        // PayMe КЦ on a delivery order: receipt and SMS to the order's phone, the guest pays,
        // payment data; removing the paid payment cancels the receipt.
        [Fact]
        public void PayMeCallCenter()
        {
            using var w = new World();
            var type = w.Host.PaymentType("PayMe КЦ");
            var order = w.Host.AddDeliveryOrder(World.Phone, World.PlovDish());
            var item = w.Host.AddPayment(order.Id, type, order.ResultSum);

            // The SMS is waited for. By the time it exists the receipt it names exists too, so the
            // receipt is read directly.
            var sms = World.WaitFor(() => w.PayMe.Sms.SingleOrDefault(), "the SMS");
            var receipt = Assert.Single(w.PayMe.Receipts);
            Assert.Equal((World.Phone, receipt.Id), (sms.Phone, sms.ReceiptId));
            // With no service item the receipt is 61000 in hundredths and has the dish's three
            // detail lines. Its OrderId is the order's id, not the payment item's.
            Assert.Equal((order.Id.ToString(), 6100000L, 3), (receipt.OrderId, receipt.Amount, receipt.Detail["items"].Count()));
            World.GuestPays(w.PayMe.PayUrl(receipt.Id));

            // As with Click, the paid data lands under the payment type's id.
            var saved = World.WaitFor(() => w.Data<PayMePaymentCustomData>(order.Id, type.Id.ToString()), "the payment data", 40);
            Assert.Equal((receipt.Id, World.Phone), (saved.ReceiptId, saved.Phone));
            Assert.Null(w.Delivery(order.Id).ProblemComment);

            w.Host.RemovePayment(order.Id, item.Id);

            // For PayMe, removal after payment cancels the receipt rather than reversing a
            // payment.
            World.WaitFor(() => w.PayMe.Cancels.Contains(receipt.Id), "the cancel");
        }

        // A hall order given a КЦ payment: an error message, nothing sent.
        [Theory]
        [InlineData("Click КЦ")]
        [InlineData("PayMe КЦ")]
        public void CallCenterPaymentInHallOrder(string typeName)
        {
            using var w = new World();
            var order = w.Host.AddOrder(World.PlovDish());

            // An order made with AddOrder has no delivery, so the plug-in answers with an error
            // message instead of a delivery problem.
            w.Host.AddPayment(order.Id, w.Host.PaymentType(typeName), order.ResultSum);

            // Waiting until the host has dispatched its notifications makes sure the plug-in has
            // reacted before the lists below are checked.
            Assert.True(w.Host.WaitForNotifications(10000));
            Assert.Equal(new[] { $"Тип оплаты {typeName} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа." }, w.Host.Errors);
            // Neither stub received anything, whichever of the two types was used.
            Assert.Empty(w.Click.Invoices);
            Assert.Empty(w.PayMe.Receipts);
        }

        // A delivery order the plug-in cannot take payment for gets a delivery problem.
        [Theory]
        [InlineData("Click КЦ", "no phone", "Отсутствует номер телефона, не возможно создать платеж.")]
        [InlineData("PayMe КЦ", "no phone", "Отсутствует номер телефона, не возможно создать платеж.")]
        [InlineData("Click КЦ", "product off the menu", "Невозможно фискализировать данный заказ.")]
        [InlineData("PayMe КЦ", "product off the menu", "Невозможно фискализировать данный заказ.")]
        [InlineData("Click КЦ", "no organization", "Невозможно фискализировать данный заказ.")]
        [InlineData("Click КЦ", "wait over", "Время ожидания оплаты истекло.")]
        [InlineData("PayMe КЦ", "wait over", "Время ожидания оплаты истекло.")]
        public void DeliveryProblem(string typeName, string fault, string comment)
        {
            // A wait of 0 minutes makes the payment wait expire at once in the wait-over case.
            // Every other case keeps 1 minute, so expiry cannot be what raises their problem.
            using var w = new World(waitingForPaymentInMinutes: fault == "wait over" ? 0 : 1);
            if (fault == "no organization")
                w.Ixtano.SetOrganizations(new IxtanoOrganization[0]);
            var items = fault == "product off the menu"
                ? new IOrderRootItem[] { World.PlovDish(), new ServiceItem(World.OffMenu, 5000m) }
                : new[] { World.PlovDish() };
            // A phone made of a single space counts as no phone.
            var order = w.Host.AddDeliveryOrder(fault == "no phone" ? " " : World.Phone, items);

            w.Host.AddPayment(order.Id, w.Host.PaymentType(typeName), order.ResultSum);

            // The problem is set asynchronously, so its flag is polled before the comment is
            // compared.
            World.WaitFor(() => w.Delivery(order.Id).HasProblem, "the delivery problem");
            Assert.Equal(comment, w.Delivery(order.Id).ProblemComment);
            // Only the wait-over case sends an invoice or SMS before failing; the other faults
            // stop before anything is sent. Example: PayMe with wait over expects 0 invoices and 1
            // SMS.
            var sent = fault == "wait over" ? 1 : 0;
            Assert.Equal(typeName == "Click КЦ" ? sent : 0, w.Click.Invoices.Count);
            Assert.Equal(typeName == "PayMe КЦ" ? sent : 0, w.PayMe.Sms.Count);
        }

        // External data written while the order is open in the cashier's editor: after the retries
        // (20 × 5 s) it goes through the editor.
        [Fact]
        public void ExternalDataWhileOrderOpenInEditor()
        {
            using var w = new World();
            var order = w.Host.AddDeliveryOrder(World.Phone, World.PlovDish());
            // While the order is held open in the editor, every direct write of external data
            // fails with EntityAlreadyInUseException.
            w.Host.OpenInEditor(order.Id);

            order.TrySetExternalData("key", new ClickPaymentCustomData { PaymentId = "9000001", Phone = World.Phone }, w.Host.Operations);

            // Each failed attempt logs one INFO line. Exactly 20 such lines show that every retry
            // ran before the write went through the editor.
            Assert.Equal(20, w.LogLines("INFO", "Set external data failed.").Count(l => l.Contains("EntityAlreadyInUseException")));
            // The value is still stored under the given key in the end.
            Assert.Equal("9000001", w.Data<ClickPaymentCustomData>(order.Id, "key").PaymentId);
        }
    }
}
