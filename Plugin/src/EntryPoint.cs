/*
 * Sets up the plugin and tears it down for the front application. The constructor configures
 * Serilog with a Sentry sink and the IikoSink, initializes the Ixtano plugin context and the view
 * session, then starts Main, handing it the shared subscriptions stack. Dispose undoes this in
 * roughly reverse order: it stops Main, disposes the subscriptions, shuts down the view session
 * and flushes the logger. Each teardown step has its own error handling, so a failure in one step
 * does not skip the later ones.
 */
using Awesome.Iiko.ViewSession;
using Plugin.Ixtano;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Sentry;
using Sentry.Serilog;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PluginContext = Resto.Front.Api.PluginContext;

namespace Plugin
{
    [PluginLicenseModuleId(LicenseModuleId)]
    public sealed class EntryPoint : IFrontPlugin
    {
        private const int LicenseModuleId = 21016318;

        /// <summary>
        /// Main.Run fills this stack, and Dispose pops it, so subscriptions are released in the
        /// reverse of the order they were pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        ///     Точка входа в плагин. Здесь происходит подписка на все интересующие нас события.
        /// </summary>
        public EntryPoint()
        {
            // Startup failures are reported through the host log instead of Serilog, because the
            // failure may have happened before Serilog was configured.
            try
            {
                // The logger is configured before Main.Run so that anything Main logs during
                // startup already reaches the sinks.
                InitializeComponents();
                ViewSession.Initialize();
                Main.Run(subscriptions);
                // This is logged at Warning level so that it meets the Sentry MinimumEventLevel
                // and is sent as an event, not only kept as a breadcrumb.
                Log.Warning("Start project:{ProjectName}, version:{ReleaseVersion}, env:{ReleaseType}",
                    Consts.ProjectName, Consts.ReleaseVersion, Consts.ReleaseType);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }
        }

        private void InitializeComponents()
        {
            InitializeLogger();
            Ixtano.PluginContext.Initialize();
        }

        private static void InitializeLogger()
        {
            Log.Logger = new LoggerConfiguration()
                .Enrich.WithProperty("ProjectName", Consts.ProjectName)
                .Enrich.WithProperty("SourceName", Consts.SourceName)
                .Enrich.WithProperty("ReleaseVersion", Consts.ReleaseVersion)
                .Enrich.WithProperty("ReleaseType", Consts.ReleaseType)
                .WriteTo.Sentry(item =>
                {
                    item.Dsn = "https://00000000000000000000000000000000@sentry.example/1";
                    item.SendDefaultPii = true;
                    item.StackTraceMode = StackTraceMode.Enhanced;
                    item.MaxBreadcrumbs = 300;
                    item.Environment = Consts.ReleaseType;
                    item.Release = Consts.ReleaseVersion;
                    // Information and Debug-free levels up from Information become breadcrumbs,
                    // with at most 300 kept, while Warning and above are sent to Sentry as events.
                    item.MinimumBreadcrumbLevel = LogEventLevel.Information;
                    item.MinimumEventLevel = LogEventLevel.Warning;
                    item.DefaultTags.Add("ProjectName", Consts.ProjectName);
                    item.DefaultTags.Add("SourceName", Consts.SourceName);
                    item.DefaultTags.Add("ReleaseVersion", Consts.ReleaseVersion);
                    item.DefaultTags.Add("ReleaseType", Consts.ReleaseType);
                    AddIikoTags(item);
                })
                .WriteTo.IikoSink()
                .CreateLogger();
        }

        private static void AddIikoTags(SentrySerilogOptions item)
        {
            // Terminal and restaurant tags are read once, when the logger is built, so later
            // renames are not reflected in reported events.
            var hostTerminal = PluginContext.Operations.GetHostTerminal();
            item.DefaultTags.Add("TerminalId", hostTerminal.Id.ToString());
            item.DefaultTags.Add("TerminalName", hostTerminal.Name);
            var hostRestaurant = PluginContext.Operations.GetHostRestaurant();
            item.DefaultTags.Add("RestaurantName", hostRestaurant.Name);
            item.DefaultTags.Add("DepartmentCode", hostRestaurant.DepartmentCode);
        }

        /// <summary>
        ///     Метод вызывается, когда плагин выгружается из процесса фронт-office.
        /// </summary>
        public void Dispose()
        {
            // InvalidComObjectException is ignored without logging; any other exception is logged,
            // and teardown continues.
            try
            {
                Main.Stop();
            }
            catch (InvalidComObjectException)
            {
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.Message, exc);
            }

            // Pop runs before Dispose, so a Dispose that throws still removes its entry and the
            // loop ends once the stack is empty; null entries are skipped.
            while (subscriptions.Any())
                try
                {
                    subscriptions.Pop()?.Dispose();
                }
                catch (InvalidComObjectException)
                {
                }
                catch (Exception exc)
                {
                    PluginContext.Log.Error(exc.Message, exc);
                }

            try
            {
                ViewSession.Shutdown();
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.Message, exc);
            }

            // The flush comes last so that errors logged by earlier teardown steps are still
            // delivered; the closing message then goes through the host log.
            Log.CloseAndFlush();
            PluginContext.Log.Info("Plugin stopped.");
        }
    }
}
