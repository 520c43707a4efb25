using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using Clients.Click.Models;
using Clients.Ixtano.Models;
using Clients.PayMe.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Stubs.Servers;
using Xunit;
using AppContext = Plugin.Ixtano.PluginContext;

// The plug-in's contexts are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>
    /// The three server stand-ins on loopback, an installed in-memory host whose configs point at them,
    /// a fresh plug-in kernel, and (unless start is false) the plug-in started as the host starts it.
    /// </summary>
    internal sealed class World : IDisposable
    {
        public const string Phone = "998901234567";
        public const string Inn = "302345678";
        public static readonly Product Plov = new Product(Guid.NewGuid(), "Плов", 12m);
        public static readonly Product Sauce = new Product(Guid.NewGuid(), "Соус", 12m);
        public static readonly Product Bread = new Product(Guid.NewGuid(), "Лепёшка", 0m);
        public static readonly Product Salad = new Product(Guid.NewGuid(), "Салат", 12m);
        public static readonly Product Cheese = new Product(Guid.NewGuid(), "Сыр", 12.00m); // a tax and sums written with a scale
        public static readonly Product Service = new Product(Guid.NewGuid(), "Доставка", 15m);
        public static readonly Product OffMenu = new Product(Guid.NewGuid(), "Не из меню", 12m);
        static readonly Product[] Menu = { Plov, Sauce, Bread, Salad, Cheese, Service };

        public readonly ClickServer Click = new ClickServer();
        public readonly PayMeServer PayMe = new PayMeServer();
        public readonly IxtanoServer Ixtano = new IxtanoServer();
        public readonly FrontHost Host;
        public readonly string ConfigsDirectory = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
        public EntryPoint Plugin { get; private set; }

        public World(int waitingForPaymentInMinutes = 1, bool start = true)
        {
            Click.Start();
            PayMe.Start();
            Ixtano.Start();
            Ixtano.SetMenu(Menu.Select(p => new IxtanoProduct { Id = p.Id, Name = p.Name, Ikpu = Ikpu(p), Units = Units(p), PackageCode = Package(p) }));
            var terminalId = Guid.NewGuid();
            Ixtano.SetOrganizations(new[] { new IxtanoOrganization { Inn = Inn, Name = "ООО Плов", TerminalIds = { terminalId.ToString() } } });

            Host = new FrontHost(ConfigsDirectory, terminalId).Install();
            Save("click_config.xml", new ClickConfig
            {
                Server = Click.BaseUrl, ServiceId = Click.ServiceId, MerchantId = Click.MerchantId,
                MerchantUserId = Click.MerchantUserId, SecretKey = Click.SecretKey
            });
            Save("payme_config.xml", new PayMeConfig { Server = PayMe.Url, CashRegisterId = PayMe.CashRegisterId, CashRegisterPassword = PayMe.Password });
            Save("ixtano_config.xml", new IxtanoConfig
            {
                MenuUrl = Ixtano.MenuUrl, MenuToken = Ixtano.MenuToken,
                OrganizationUrl = Ixtano.OrganizationUrl, OrganizationToken = Ixtano.OrganizationToken
            });
            Save("ixtano_plugin_config.xml", new IxtanoPluginConfig { WaitingForPaymentInMinutes = waitingForPaymentInMinutes });
            FreshKernel();
            if (start)
                Plugin = new EntryPoint();
        }

        /// <summary>
        /// A new plug-in kernel that re-reads the configs. The kernel's parameterless CachingService
        /// shares LazyCache's one static cache provider, so a new kernel alone would still serve the
        /// configs and menus cached by the last one; the provider is replaced first.
        /// </summary>
        public static void FreshKernel()
        {
            CachingService.DefaultCacheProvider = new Lazy<ICacheProvider>(() => new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
            AppContext.ResetModule();
        }

        // What the Ixtano menu tells of each product.
        public static string Ikpu(Product p) => "0" + (10_000_000 + Array.IndexOf(Menu, p));
        public static long Units(Product p) => 1500 + Array.IndexOf(Menu, p);
        public static string Package(Product p) => "P" + (200 + Array.IndexOf(Menu, p));

        /// <summary>Plov ×2 for 50 000 with a separate sauce (3 000) and bread ×2 (8 000): 61 000 in all.</summary>
        public static IOrderRootItem PlovDish() =>
            new ProductItem(Plov, 2, 50000m, new ModifierItem(Sauce, 1, 3000m, isSeparate: true), new ModifierItem(Bread, 2, 8000m));

        public void Save<T>(string fileName, T config) => Write(Path.Combine(ConfigsDirectory, fileName), config);

        public static void Write<T>(string path, T value)
        {
            using var writer = new StreamWriter(path);
            new XmlSerializer(typeof(T)).Serialize(writer, value);
        }

        public static T Read<T>(string path)
        {
            using var reader = new StreamReader(path);
            return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public IOrder Order(Guid id) => Host.Operations.GetOrderById(id);

        public IDeliveryOrder Delivery(Guid id) => (IDeliveryOrder)Order(id);

        /// <summary>The data the plug-in keeps on the order under the key ({"data": ...}), or null.</summary>
        public T Data<T>(Guid orderId, string key) where T : class =>
            Host.ExternalData(orderId).TryGetValue(key, out var json) ? JObject.Parse(json)["data"]?.ToObject<T>() : null;

        /// <summary>Log lines of the host with that level whose text has the part.</summary>
        public string[] LogLines(string level, string part) =>
            Host.Log.Lines.Where(l => l.StartsWith(level + " ", StringComparison.Ordinal) && l.Contains(part)).ToArray();

        public void StopPlugin()
        {
            Plugin?.Dispose();
            Plugin = null;
        }

        public void Dispose()
        {
            StopPlugin();
            Host.Dispose();
            Click.Dispose();
            PayMe.Dispose();
            Ixtano.Dispose();
            try { Directory.Delete(ConfigsDirectory, true); } catch (IOException) { }
        }

        /// <summary>Waits (bounded) until the value is there: the plug-in works on its own tasks.</summary>
        public static T WaitFor<T>(Func<T> value, string what, int seconds = 30) where T : class
        {
            T result = null;
            WaitFor(() => (result = value()) != null, what, seconds);
            return result;
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
                    throw new TimeoutException($"Waited {seconds} s for {what}.");
                Thread.Sleep(100);
            }
        }

        /// <summary>The guest opens the pay link on the stand-in: the only way a payment becomes paid.</summary>
        public static void GuestPays(string url)
        {
            using var client = new WebClient();
            Assert.Contains("paid", client.DownloadString(url));
        }
    }

    /// <summary>What the host keeps between CollectData and the processor's later calls.</summary>
    internal sealed class PaymentData : IPaymentDataContext
    {
        object _data;
        public void SetCustomData<T>(T data) => _data = data;
        public T GetCustomData<T>() => _data is T data ? data : default;
    }
}
