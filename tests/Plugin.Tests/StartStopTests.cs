using System;
using System.IO;
using System.Linq;
using Clients.Click.Models;
using Clients.Ixtano.Models;
using Clients.PayMe.Models;
using Plugin.Ixtano.App.Handlers;
using Plugin.Ixtano.App.Models;
using Serilog;
using Serilog.Events;
using Xunit;
using AppContext = Plugin.Ixtano.PluginContext;

namespace Plugin.Tests
{
    public class StartStopTests
    {
        /// <summary>
        /// The exact button names, in order, that the host shows while the plug-in or its button
        /// handler is alive.
        /// </summary>
        static readonly string[] Buttons = { "Конфигуратор PayMe", "Конфигуратор Click", "Конфигуратор Ixtano" };

        /// <summary>
        /// Builds the exact error text expected in the host's Errors; the line break between the
        /// two sentences must match too.
        /// </summary>
        static string HallError(string type) =>
            $"Тип оплаты {type} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.";

        // Start and stop, and the host refusing the payment-system registration while the plug-in still starts.
        [Fact]
        public void StartAndStop()
        {
            // With the default start: true the constructor already creates EntryPoint, so the
            // plug-in is running from here on.
            using var w = new World();

            Assert.Single(w.LogLines("WARN", "Start project:\"iiko-ixtano\", version:\"0.5.1\", env:\"dev\""));
            // The host refuses the hall processors with LicenseRestrictionException, yet start-up
            // goes on and the call-center processors below are still registered.
            foreach (var hall in new[] { "ClickPaymentProcessor", "PayMePaymentProcessor" })
                Assert.Single(w.LogLines("ERROR", $"\"{hall}\" was not registered. (LicenseRestrictionException"));
            foreach (var callCenter in new[] { "ClickCallCenterPaymentProcessor", "PayMeCallCenterPaymentProcessor" })
                Assert.Single(w.LogLines("INFO", $"\"{callCenter}\" was registered."));
            Assert.Equal(Buttons, w.Host.ButtonNames);

            // PlovDish totals 61 000, and ResultSum is paid in full so that only the payment type
            // matters.
            var before = w.Host.AddOrder(World.PlovDish());
            w.Host.AddPayment(before.Id, w.Host.PaymentType("Click КЦ"), before.ResultSum);
            // Notifications come from the plug-in's own tasks, so the test waits for them before
            // reading Errors.
            Assert.True(w.Host.WaitForNotifications(10000));
            Assert.Equal(new[] { HallError("Click КЦ") }, w.Host.Errors);

            // StopPlugin disposes EntryPoint and clears it, so the fixture's Dispose does not
            // dispose it a second time.
            w.StopPlugin();

            Assert.Empty(w.Host.ButtonNames);
            Assert.Equal("INFO Plugin stopped.", w.Host.Log.Lines.Last());
            var after = w.Host.AddOrder(World.PlovDish());
            w.Host.AddPayment(after.Id, w.Host.PaymentType("PayMe КЦ"), after.ResultSum);
            w.Host.AddPayment(after.Id, w.Host.PaymentType("Click КЦ"), after.ResultSum);
            Assert.True(w.Host.WaitForNotifications(10000));
            // Two more call-center payments are added, but the count stays at the one error from
            // before the stop, so the stopped plug-in raised nothing.
            Assert.Single(w.Host.Errors);
        }

        // The host-log sink's levels.
        [Theory]
        [InlineData(LogEventLevel.Information, false, "INFO m")]
        [InlineData(LogEventLevel.Error, true, "ERROR m (InvalidOperationException: boom)")]
        [InlineData(LogEventLevel.Error, false, "ERROR m")]
        [InlineData(LogEventLevel.Warning, false, "WARN m")]
        public void HostLogSinkLevels(LogEventLevel level, bool withException, string line)
        {
            // The plug-in is not started, so the single line asserted below can only come from
            // this logger.
            using var w = new World(start: false);
            // Verbose lets every level reach the sink, so each InlineData level produces its line.
            using var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(new Extension.LogEventSinks.IikoSink(null)).CreateLogger();

            // With an exception the sink appends " (Type: message)", as the second InlineData case
            // shows.
            logger.Write(level, withException ? new InvalidOperationException("boom") : null, "m");

            Assert.Equal(new[] { line }, w.Host.Log.Lines);
        }

        // The plug-ins menu buttons (opening the windows is WPF and does not run here).
        [Fact]
        public void MenuButtonsAddedAndRemoved()
        {
            using var w = new World(start: false);

            // Building the handler alone adds the buttons, with no EntryPoint involved; disposing
            // it removes all of them.
            var handler = new PluginButtonsHandler();
            Assert.Equal(Buttons, w.Host.ButtonNames);

            handler.Dispose();
            Assert.Empty(w.Host.ButtonNames);
        }

        // Each config helper reads the configs-directory file, else seeds it from the base file
        // beside the assembly, else from Default.
        [Theory]
        [InlineData("settings")]
        [InlineData("base")]
        [InlineData("neither")]
        public void SettingsFiles(string present)
        {
            // 3 minutes differs from the base files' 9, so the loaded value shows which source was
            // read.
            using var w = new World(waitingForPaymentInMinutes: 3, start: false);
            var beside = Path.GetDirectoryName(typeof(AppContext).Assembly.Location);
            var names = new[] { "click_config.xml", "payme_config.xml", "ixtano_config.xml", "ixtano_plugin_config.xml" };
            var click = new ClickConfig { Server = "http://base.example/click", ServiceId = 42, MerchantId = 43, MerchantUserId = 44, SecretKey = "base-key" };
            var payMe = new PayMeConfig { Server = "http://base.example/api", CashRegisterId = "base-register", CashRegisterPassword = "base-password" };
            var ixtano = new IxtanoConfig { MenuUrl = "http://base.example/menu", MenuToken = "m", OrganizationUrl = "http://base.example/org", OrganizationToken = "o" };
            var plugin = new IxtanoPluginConfig { WaitingForPaymentInMinutes = 9 };
            if (present == "settings")
            {
                click = new ClickConfig { Server = w.Click.BaseUrl, ServiceId = w.Click.ServiceId, MerchantId = w.Click.MerchantId, MerchantUserId = w.Click.MerchantUserId, SecretKey = w.Click.SecretKey };
                payMe = new PayMeConfig { Server = w.PayMe.Url, CashRegisterId = w.PayMe.CashRegisterId, CashRegisterPassword = w.PayMe.Password };
                ixtano = new IxtanoConfig { MenuUrl = w.Ixtano.MenuUrl, MenuToken = w.Ixtano.MenuToken, OrganizationUrl = w.Ixtano.OrganizationUrl, OrganizationToken = w.Ixtano.OrganizationToken };
                plugin = new IxtanoPluginConfig { WaitingForPaymentInMinutes = 3 };
            }
            else
            {
                // Deleting the configs-directory files forces the loader to fall back.
                foreach (var name in names)
                    File.Delete(Path.Combine(w.ConfigsDirectory, name));
                // "neither" writes no base files either, so each config must come from its
                // Default.
                if (present == "neither")
                    (click, payMe, ixtano, plugin) = (ClickConfig.Default, PayMeConfig.Default, IxtanoConfig.Default, IxtanoPluginConfig.Default);
            }

            try
            {
                if (present == "base")
                {
                    // Base files sit beside the plug-in assembly under the "base." prefix.
                    World.Write(Path.Combine(beside, "base." + names[0]), click);
                    World.Write(Path.Combine(beside, "base." + names[1]), payMe);
                    World.Write(Path.Combine(beside, "base." + names[2]), ixtano);
                    World.Write(Path.Combine(beside, "base." + names[3]), plugin);
                }

                // Without a fresh kernel the old cache would still serve the configs loaded before
                // the files changed.
                World.FreshKernel();
                var loaded = (AppContext.ClickConfig, AppContext.PayMeConfig, AppContext.IxtanoConfig, AppContext.IxtanoPluginConfig);

                // Reading the saved file back checks that the fallback value was also written into
                // the configs directory.
                T Saved<T>(int i) => World.Read<T>(Path.Combine(w.ConfigsDirectory, names[i]));
                Assert.Equal(Show(click), Show(loaded.ClickConfig));
                Assert.Equal(Show(click), Show(Saved<ClickConfig>(0)));
                Assert.Equal(Show(payMe), Show(loaded.PayMeConfig));
                Assert.Equal(Show(payMe), Show(Saved<PayMeConfig>(1)));
                Assert.Equal(Show(ixtano), Show(loaded.IxtanoConfig));
                Assert.Equal(Show(ixtano), Show(Saved<IxtanoConfig>(2)));
                Assert.Equal(plugin.WaitingForPaymentInMinutes, loaded.IxtanoPluginConfig.WaitingForPaymentInMinutes);
                Assert.Equal(plugin.WaitingForPaymentInMinutes, Saved<IxtanoPluginConfig>(3).WaitingForPaymentInMinutes);
            }
            finally
            {
                // The assembly directory is shared by every test, so base files are removed even
                // when an assert fails.
                foreach (var name in names)
                    File.Delete(Path.Combine(beside, "base." + name));
            }
        }

        /// <summary>
        /// Each config is flattened to one string, so Assert.Equal compares field values and a
        /// failure shows them all.
        /// </summary>
        static string Show(Clients.Click.Interfaces.IClickConfig c) => $"{c.Server} {c.ServiceId} {c.MerchantId} {c.MerchantUserId} {c.SecretKey}";
        static string Show(Clients.PayMe.Interfaces.IPayMeConfig c) => $"{c.Server} {c.CashRegisterId} {c.CashRegisterPassword}";
        static string Show(Clients.Ixtano.Interfaces.IIxtanoConfig c) => $"{c.MenuUrl} {c.MenuToken} {c.OrganizationUrl} {c.OrganizationToken}";
    }
}
