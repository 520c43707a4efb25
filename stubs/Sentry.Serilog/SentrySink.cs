/*
 * Stand-in for the unserved Sentry.Serilog package: a Serilog sink that hands log events on to the
 * served Sentry SDK. Events at or above MinimumEventLevel are captured, events at or above
 * MinimumBreadcrumbLevel become breadcrumbs; disposing the sink (Log.CloseAndFlush) flushes and
 * closes the SDK.
 */
namespace Sentry.Serilog
{
    using global::Serilog.Core;
    using global::Serilog.Events;
    using System;
    using System.Collections.Generic;

    public class SentrySerilogOptions : SentryOptions
    {
        /// <summary>
        /// Both levels default to Verbose in this stub, so a sink set up without them captures
        /// every event and makes every event a breadcrumb; in Sentry.Serilog, MinimumEventLevel
        /// defaults to Error and MinimumBreadcrumbLevel to Information.
        /// </summary>
        public LogEventLevel MinimumBreadcrumbLevel { get; set; }

        public LogEventLevel MinimumEventLevel { get; set; }
    }

    internal sealed class SentrySink : ILogEventSink, IDisposable
    {
        private readonly SentrySerilogOptions _options;
        private readonly IDisposable _sdk;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
            _sdk = SentrySdk.Init(options);
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();

            if (logEvent.Level >= _options.MinimumEventLevel)
            {
                var sentryEvent = logEvent.Exception == null ? new SentryEvent() : new SentryEvent(logEvent.Exception);
                sentryEvent.Message = new SentryMessage { Message = logEvent.MessageTemplate.Text, Formatted = message };
                sentryEvent.Level = ToSentryLevel(logEvent.Level);
                sentryEvent.Logger = "Serilog";
                foreach (var property in logEvent.Properties)
                {
                    sentryEvent.SetExtra(property.Key, property.Value.ToString());
                }

                SentrySdk.CaptureEvent(sentryEvent);
            }

            if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
            {
                var data = logEvent.Exception == null
                    ? null
                    : new Dictionary<string, string> { ["exception"] = logEvent.Exception.Message };
                SentrySdk.AddBreadcrumb(message, "Serilog", null, data, ToBreadcrumbLevel(logEvent.Level));
            }
        }

        public void Dispose()
        {
            SentrySdk.Flush(TimeSpan.FromSeconds(2));
            _sdk.Dispose();
        }

        private static SentryLevel ToSentryLevel(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Fatal: return SentryLevel.Fatal;
                case LogEventLevel.Error: return SentryLevel.Error;
                case LogEventLevel.Warning: return SentryLevel.Warning;
                case LogEventLevel.Information: return SentryLevel.Info;
                default: return SentryLevel.Debug;
            }
        }

        private static BreadcrumbLevel ToBreadcrumbLevel(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Fatal: return BreadcrumbLevel.Fatal;
                case LogEventLevel.Error: return BreadcrumbLevel.Error;
                case LogEventLevel.Warning: return BreadcrumbLevel.Warning;
                case LogEventLevel.Information: return BreadcrumbLevel.Info;
                default: return BreadcrumbLevel.Debug;
            }
        }
    }
}

namespace Serilog
{
    using Configuration;
    using Sentry.Serilog;
    using System;

    public static class SentrySinkExtensions
    {
        /// <summary>
        /// Writes log events to Sentry with the given options.
        /// </summary>
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration writeTo, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return writeTo.Sink(new SentrySink(options));
        }
    }
}
