/*
 * Exercises the hall payment processors for Click and PayMe by calling OnPaymentAdded and
 * ReturnPayment directly, after the payment has been added to a host order. A processor reaches
 * the stub during the call, so invoices, receipts, notifications and printouts are read right
 * after it. The data saved once the guest pays is polled instead. The guest pays through the
 * stub's pay URL while a WaitPayModel polls the processor's check. The last test covers
 * WaitPayModel alone, when a cancel and a successful check overlap.
 */
using System;
using System.Linq;
using System.Threading;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.Click;
using Plugin.Ixtano.App.Processors.PayMe;
using Plugin.Ixtano.App.Wpf.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Xunit;
using AppContext = Plugin.Ixtano.PluginContext;

namespace Plugin.Tests
{
    /// <summary>
    /// The hall processors, created directly (the host never grants their registration). CollectData
    /// and the window of Pay are WPF; Pay's wait is the window's model polling the processor's check.
    /// </summary>
    public class HallPaymentTests
    {
        /// <summary>The wait window's model polling check until the guest's payment is seen.</summary>
        static void WaitForGuest(Func<bool> check, Action guestPays)
        {
            // Set by the model's paid callback. The model starts polling check when it is
            // constructed, so polling is under way before guestPays runs.
            var paid = new ManualResetEventSlim();
            var model = new WaitPayModel("PAY", "Ожидание оплаты гостя", paid.Set, () => { }, check);
            try
            {
                guestPays();
                // The model gets up to 30 seconds to see the payment, and PayResult must then be
                // Paid.
                Assert.True(paid.Wait(TimeSpan.FromSeconds(30)), "the wait saw no payment");
                Assert.Equal(WaitPayModel.WaitPayResultType.Paid, model.PayResult);
            }
            finally
            {
                // Cancel runs even when an assert fails, ending the polling before the World is
                // disposed.
                model.Cancel();
            }
        }

        // Click at the hall with a phone: invoice, wait for the guest, payment data and fiscal
        // items, then the return reverses the payment.
        [Fact]
        public void ClickAtTheHall()
        {
            using var w = new World();
            var type = w.Host.PaymentType("Click");
            var order = w.Host.AddOrder(World.PlovDish());
            var item = w.Host.AddPayment(order.Id, type, order.ResultSum);
            // The order is re-read from the host after the payment is added, and that copy is the
            // one passed to the processor.
            order = w.Order(order.Id);
            var context = new PaymentData();
            // The phone reaches the processor through the payment context's custom data.
            context.SetCustomData(new PaymentCustomData<ClickPaymentCustomData> { Data = new ClickPaymentCustomData { Phone = World.Phone } });
            var processor = new ClickPaymentProcessor();

            // The invoice is created during this call, so it is read right after with no wait.
            processor.OnPaymentAdded(order, item, null, w.Host.Operations, w.Host.ReceiptPrinter, w.Host.ViewManager, context);

            var invoice = Assert.Single(w.Click.Invoices);
            // With no service item, the invoice asks for the dish's 61000.
            Assert.Equal((World.Phone, 61000m, item.Id.ToString()), (invoice.PhoneNumber, invoice.Amount, invoice.MerchantTransId));
            Assert.Equal(new[] { $"Ссылка для оплаты была отправлена на номер: {World.Phone}." }, w.Host.Notifications);
            // Before payment, the phone is stored under the payment item's id.
            Assert.Equal(World.Phone, w.Data<ClickPaymentCustomData>(order.Id, item.Id.ToString()).Phone);

            WaitForGuest(() => item.CheckClickPay(order, AppContext.Operations),
                () => World.GuestPays(w.Click.PayUrl(invoice.MerchantTransId, invoice.Amount)));

            var payment = Assert.Single(w.Click.Payments);
            // After payment, the data is written under the payment type's id, asynchronously.
            var saved = World.WaitFor(() => w.Data<ClickPaymentCustomData>(order.Id, type.Id.ToString()), "the payment data");
            Assert.Equal((payment.PaymentId.ToString(), World.Phone), (saved.PaymentId, saved.Phone));
            var fiscal = World.WaitFor(() => w.Click.FiscalSubmissions.SingleOrDefault(), "the fiscal items");
            // 6100000 is 61000 in hundredths, spread over the dish's three items.
            Assert.Equal((payment.PaymentId, 6100000L, 3), (fiscal.PaymentId, fiscal.ReceivedEcash, fiscal.Items.Count));

            // The return is given the payment type's id, under which the paid data was saved. The
            // reversal is checked without waiting.
            processor.ReturnPayment(order.ResultSum, order.Id, type.Id, Guid.NewGuid(), null, null, w.Host.ReceiptPrinter, w.Host.ViewManager, context);

            Assert.Equal(new[] { payment.PaymentId }, w.Click.Reversals);
        }

        // PayMe at the hall without a phone: receipt with its detail, a printed QR pay link that
        // the guest opens, payment data, then the return cancels the receipt.
        [Fact]
        public void PayMeAtTheHall()
        {
            using var w = new World();
            var type = w.Host.PaymentType("PayMe");
            var order = w.Host.AddOrder(World.PlovDish());
            var item = w.Host.AddPayment(order.Id, type, order.ResultSum);
            order = w.Order(order.Id);
            var context = new PaymentData();
            var processor = new PayMePaymentProcessor();

            processor.OnPaymentAdded(order, item, null, w.Host.Operations, w.Host.ReceiptPrinter, w.Host.ViewManager, context);

            // The context has no phone, so no SMS is sent. The two notifications confirm the
            // payment and that it was applied without a phone.
            var receipt = Assert.Single(w.PayMe.Receipts);
            Assert.Equal((order.Id.ToString(), 6100000L, 3), (receipt.OrderId, receipt.Amount, receipt.Detail["items"].Count()));
            Assert.Empty(w.PayMe.Sms);
            Assert.Equal(new[] { "Оплата успешно создана.", "Оплата применена без номера телефона." }, w.Host.Notifications);
            // Exactly one document is printed. Its qrcode element holds the receipt's pay URL,
            // which the guest then opens.
            var link = Assert.Single(w.Host.Printed).Descendants("qrcode").Single().Value;
            Assert.Equal(w.PayMe.PayUrl(receipt.Id), link);
            // The receipt id is stored under the payment item's id, and the check below needs it.
            var receiptId = w.Data<PayMePaymentCustomData>(order.Id, item.Id.ToString()).ReceiptId;
            Assert.Equal(receipt.Id, receiptId);

            WaitForGuest(() => item.CheckPayMePay(order, receiptId), () => World.GuestPays(link));

            var saved = World.WaitFor(() => w.Data<PayMePaymentCustomData>(order.Id, type.Id.ToString()), "the payment data");
            Assert.Equal(receipt.Id, saved.ReceiptId);

            // The return finds the receipt through the data under the payment type's id.
            processor.ReturnPayment(order.ResultSum, order.Id, type.Id, Guid.NewGuid(), null, null, w.Host.ReceiptPrinter, w.Host.ViewManager, context);

            Assert.Equal(new[] { receipt.Id }, w.PayMe.Cancels);
        }

        // An order paid partly by Click and partly by PayMe: the invoice and the receipt ask for their own sums.
        [Fact]
        public void PartialPaymentsAskForTheirOwnSums()
        {
            using var w = new World();
            var order = w.Host.AddOrder(World.PlovDish());
            // The sums 20000 and 41000 together make up the dish's 61000, split across two payment
            // types.
            var click = w.Host.AddPayment(order.Id, w.Host.PaymentType("Click"), 20000m);
            var payMe = w.Host.AddPayment(order.Id, w.Host.PaymentType("PayMe"), 41000m);
            order = w.Order(order.Id);
            var context = new PaymentData();
            context.SetCustomData(new PaymentCustomData<ClickPaymentCustomData> { Data = new ClickPaymentCustomData { Phone = World.Phone } });

            // Each processor is given only its own item. PayMe gets an empty context, so it works
            // without a phone.
            new ClickPaymentProcessor().OnPaymentAdded(order, click, null, w.Host.Operations, w.Host.ReceiptPrinter, w.Host.ViewManager, context);
            new PayMePaymentProcessor().OnPaymentAdded(order, payMe, null, w.Host.Operations, w.Host.ReceiptPrinter, w.Host.ViewManager, new PaymentData());

            // Each payment asks only for its own item's sum: the invoice for 20000 as given, the
            // receipt for 41000 in hundredths, 4100000.
            Assert.Equal((20000m, 4100000L), (Assert.Single(w.Click.Invoices).Amount, Assert.Single(w.PayMe.Receipts).Amount));
        }

        // A PayMe return that cannot cancel the receipt fails: no paid data under the payment type
        // (only the item's), or no answer from PayMe.
        [Fact]
        public void PayMeReturnThatCannotCancelFails()
        {
            using var w = new World();
            var type = w.Host.PaymentType("PayMe");
            var order = w.Host.AddOrder(World.PlovDish());
            var item = w.Host.AddPayment(order.Id, type, order.ResultSum);
            order = w.Order(order.Id);
            var processor = new PayMePaymentProcessor();
            // No payment happens here, so the only saved data sits under the item's id.
            processor.OnPaymentAdded(order, item, null, w.Host.Operations, w.Host.ReceiptPrinter, w.Host.ViewManager, new PaymentData());
            // Each call of Return passes a fresh empty context.
            void Return() => processor.ReturnPayment(order.ResultSum, order.Id, type.Id, Guid.NewGuid(), null, null, w.Host.ReceiptPrinter, w.Host.ViewManager, new PaymentData());

            // With nothing stored under the payment type's id, the return cannot reach a receipt
            // and throws.
            Assert.Throws<PaymentActionFailedException>(Return);

            // Storing the receipt id under the type's id removes that cause. Stopping the stub
            // then leaves PayMe unanswered.
            order.TrySetExternalData(type.Id.ToString(), new PayMePaymentCustomData { ReceiptId = Assert.Single(w.PayMe.Receipts).Id }, w.Host.Operations);
            w.PayMe.Stop();
            Assert.Throws<PaymentActionFailedException>(Return);
            // Neither failed return delivered a cancel to the stub.
            Assert.Empty(w.PayMe.Cancels);
        }

        // The cashier cancels while a check is running, and that check then finds the payment: the
        // wait ends cancelled only.
        [Fact]
        public void WaitCancelledWhileCheckRuns()
        {
            var checking = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var cancelled = new ManualResetEventSlim();
            var paid = 0;
            // The check signals that it has started, blocks until released, then reports paid. The
            // model starts it without any further call.
            var model = new WaitPayModel("PAY", "Ожидание оплаты гостя", () => paid++, cancelled.Set,
                () => { checking.Set(); release.Wait(); return true; });
            Assert.True(checking.Wait(TimeSpan.FromSeconds(10)));

            // Cancel arrives while the check is blocked. Releasing the check afterwards makes that
            // running check return true.
            model.Cancel();
            release.Set();

            Assert.True(cancelled.Wait(TimeSpan.FromSeconds(10)));
            // Two seconds give a late paid callback time to fire before the result is read.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            // The paid callback never ran and the result is Canceled, so a check that finishes
            // after cancel does not count as paid.
            Assert.Equal((WaitPayModel.WaitPayResultType.Canceled, 0), (model.PayResult, paid));
        }
    }
}
