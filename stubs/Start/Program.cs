/*
 * The start: the host's part, in place of the point-of-sale host. It starts the Click, PayMe and
 * Ixtano server stand-ins on loopback, writes the plug-in's configs for them into a fresh folder,
 * creates the in-memory host and Plugin.EntryPoint, plays the input's orders and prints each pay
 * link; a guest pays by hand (curl '<link>'), this program pays nothing. After the wait it removes
 * the payments marked "remove", prints what the plug-in did and what the servers hold, and stops.
 *
 * Usage: mono Start.exe example.json. Input (JSON):
 *   waitingForPaymentInMinutes  the plug-in's wait for a delivery payment
 *   terminalId                  the host terminal's id
 *   organizations  [{inn, name, terminalIds}]                     Ixtano organizations
 *   menu           [{name, price, vat, ikpu, units, packageCode}]  host products and Ixtano menu
 *   orders         [{delivery, phone, items: {name: amount}, payment, remove}]: payment is a
 *                  payment type ("Click КЦ", "PayMe КЦ", "Cash") for the whole sum; remove: the
 *                  payment is removed once it has settled
 */
namespace Start
{
    using Clients.Click.Models;
    using Clients.Ixtano.Models;
    using Clients.PayMe.Models;
    using Newtonsoft.Json;
    using Plugin.Ixtano.App.Models;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Host;
    using Stubs.Servers;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Xml.Serialization;

    internal class MenuItem : IxtanoProduct
    {
        public decimal Price { get; set; }
        public decimal? Vat { get; set; }
    }

    internal class OrderInput
    {
        public bool Delivery { get; set; }
        public string Phone { get; set; }
        public Dictionary<string, decimal> Items { get; set; } = new();
        public string Payment { get; set; }
        public bool Remove { get; set; }
    }

    internal class Input
    {
        public int WaitingForPaymentInMinutes { get; set; } = 1;
        public Guid TerminalId { get; set; }
        public List<IxtanoOrganization> Organizations { get; set; } = new();
        public List<MenuItem> Menu { get; set; } = new();
        public List<OrderInput> Orders { get; set; } = new();
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Start.exe <input.json>");
                return 2;
            }

            Console.OutputEncoding = new UTF8Encoding(false);
            var input = JsonConvert.DeserializeObject<Input>(File.ReadAllText(args[0]));
            foreach (var product in input.Menu.Where(p => p.Id == Guid.Empty))
                product.Id = Guid.NewGuid();

            using var click = new ClickServer();
            using var payme = new PayMeServer();
            using var ixtano = new IxtanoServer();
            click.Start();
            payme.Start();
            ixtano.Start();
            ixtano.SetMenu(input.Menu);
            ixtano.SetOrganizations(input.Organizations);

            var configs = Path.Combine(Path.GetTempPath(), "start-configs-" + Guid.NewGuid().ToString("N"));
            using var host = new FrontHost(configs, input.TerminalId);
            Save(configs, "click_config.xml", new ClickConfig { Server = click.BaseUrl, ServiceId = click.ServiceId,
                MerchantId = click.MerchantId, SecretKey = click.SecretKey, MerchantUserId = click.MerchantUserId });
            Save(configs, "payme_config.xml", new PayMeConfig { Server = payme.Url,
                CashRegisterId = payme.CashRegisterId, CashRegisterPassword = payme.Password });
            Save(configs, "ixtano_config.xml", new IxtanoConfig { MenuUrl = ixtano.MenuUrl, MenuToken = ixtano.MenuToken,
                OrganizationUrl = ixtano.OrganizationUrl, OrganizationToken = ixtano.OrganizationToken });
            var wait = input.WaitingForPaymentInMinutes;
            Save(configs, "ixtano_plugin_config.xml", new IxtanoPluginConfig { WaitingForPaymentInMinutes = wait });

            host.Install();
            var plugin = new Plugin.EntryPoint();

            var played = new List<(OrderInput Input, IOrder Order, IPaymentItem Payment)>();
            foreach (var o in input.Orders)
            {
                var items = o.Items.Select(i =>
                {
                    var p = input.Menu.FirstOrDefault(m => m.Name == i.Key) ?? throw new ArgumentException($"'{i.Key}' is not in the menu.");
                    return (IOrderRootItem)new ProductItem(new Product(p.Id, p.Name, p.Vat), i.Value, p.Price * i.Value);
                }).ToArray();
                var order = o.Delivery ? host.AddDeliveryOrder(o.Phone, items) : host.AddOrder(items);
                var payment = o.Payment == null ? null : host.AddPayment(order.Id, host.PaymentType(o.Payment), order.ResultSum);
                played.Add((o, order, payment));
            }

            // Delivery payments settle as paid (data saved under the payment type's id) or with a delivery problem.
            var watched = played.Where(p => p.Input.Delivery && p.Payment != null && p.Payment.Type.Name.EndsWith("КЦ")).ToList();
            bool Settled((OrderInput, IOrder Order, IPaymentItem Payment) p) =>
                host.ExternalData(p.Order.Id).ContainsKey(p.Payment.Type.Id.ToString()) ||
                ((IDeliveryOrder)host.Operations.GetOrderById(p.Order.Id)).HasProblem;
            int Number(string id) => played.First(p => $"{p.Order.Id}" == id || $"{p.Payment?.Id}" == id).Order.Number;

            Console.WriteLine($"[start] waiting up to {wait} min + 30 s for guests to pay through the links below (curl '<link>')");
            var deadline = DateTime.Now.AddMinutes(wait).AddSeconds(30);
            var shown = new HashSet<string>();
            while (true)
            {
                foreach (var invoice in click.Invoices.Where(i => shown.Add("click " + i.InvoiceId)))
                    Console.WriteLine($"[start] pay link of order {Number(invoice.MerchantTransId)} (Click): " +
                        click.PayUrl(invoice.MerchantTransId, invoice.Amount));
                foreach (var receipt in payme.Receipts.Where(r => shown.Add("payme " + r.Id)))
                    Console.WriteLine($"[start] pay link of order {Number(receipt.OrderId)} (PayMe): {payme.PayUrl(receipt.Id)}");
                if (watched.All(Settled) || DateTime.Now > deadline)
                    break;
                Thread.Sleep(1000);
            }

            int Activity() => host.Log.Lines.Count + click.FiscalSubmissions.Count + click.Reversals.Count + payme.Cancels.Count;
            Settle(host, Activity);
            foreach (var p in played.Where(p => p.Input.Remove && p.Payment != null))
            {
                Console.WriteLine($"[start] removing the payment {p.Payment.Type.Name} of order {p.Order.Number}");
                host.RemovePayment(p.Order.Id, p.Payment.Id);
            }

            Settle(host, Activity);
            Report(host, click, payme, played.Select(p => p.Order));

            plugin.Dispose();
            host.Dispose();
            Directory.Delete(configs, true);
            return 0;
        }

        private static void Save<T>(string directory, string fileName, T config)
        {
            using var writer = new StreamWriter(Path.Combine(directory, fileName));
            new XmlSerializer(typeof(T)).Serialize(writer, config);
        }

        // Until the host's notifications are handled and nothing more happens for two seconds.
        private static void Settle(FrontHost host, Func<int> activity)
        {
            for (var last = -1; ; )
            {
                host.WaitForNotifications(60000);
                Thread.Sleep(2000);
                var now = activity();
                if (now == last)
                    return;
                last = now;
            }
        }

        private static void Report(FrontHost host, ClickServer click, PayMeServer payme, IEnumerable<IOrder> orders)
        {
            void Section(string title, IEnumerable<string> lines)
            {
                Console.WriteLine($"== {title}");
                foreach (var line in lines)
                    Console.WriteLine("   " + line);
            }

            Console.WriteLine();
            Section("host log", host.Log.Lines);
            Section("messages", host.Errors.Select(m => "error: " + m)
                .Concat(host.Warnings.Select(m => "warning: " + m))
                .Concat(host.Notifications.Select(m => "notification: " + m)));
            Section("prints", host.Printed.Select(x => x.ToString()));
            Section("orders", orders.Select(o => host.Operations.GetOrderById(o.Id)).SelectMany(o => new[]
                {
                    $"order {o.Number} ({(o is IDeliveryOrder ? "delivery" : "hall")}, {o.ResultSum}), payments: " +
                    string.Join(", ", o.Payments.Select(p => $"{p.Type.Name} {p.Sum}")) +
                    (o is IDeliveryOrder { HasProblem: true } d ? $"; delivery problem: {d.ProblemComment}" : string.Empty)
                }.Concat(host.ExternalData(o.Id).Select(e => $"  external data {e.Key}: {e.Value}"))));
            Section("Click server (payment status 0 created, 2 paid, -99 reversed)",
                click.Invoices.Select(i => $"invoice {i.InvoiceId}: {i.MerchantTransId}, {i.Amount}, phone {i.PhoneNumber}")
                .Concat(click.Payments.Select(p => $"payment {p.PaymentId}: {p.MerchantTransId}, {p.Amount}, status {p.Status}"))
                .Concat(click.FiscalSubmissions.Select(f => $"fiscal items of payment {f.PaymentId}: " +
                    string.Join("; ", f.Items.Select(i =>
                        $"{i["Name"]} x{i["Amount"]} {i["Price"]} SPIC {i["SPIC"]} TIN {i["CommissionInfo"]?["TIN"]}"))))
                .Concat(click.Reversals.Select(r => $"reversal of payment {r}")));
            Section("PayMe server (receipt state 0 created, 4 paid, 50 cancelled)",
                payme.Receipts.Select(r => $"receipt {r.Id}: order {r.OrderId}, {r.Amount} tiyin, state {r.State}, items " +
                    string.Join("; ", r.Detail?["items"]?.Select(i => $"{i["title"]} x{i["count"]} {i["price"]} code {i["code"]}")
                        ?? new string[0]))
                .Concat(payme.Sms.Select(s => $"SMS of receipt {s.ReceiptId} to {s.Phone}"))
                .Concat(payme.Cancels.Select(c => $"cancel of receipt {c}")));
        }
    }
}
