/*
 * Serilog sink that renders each event's message, using an optional format provider, and forwards
 * the text to the iiko front API log, mapping Serilog levels onto Error, Info or Warn.
 */
using System;
using Resto.Front.Api;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Extension.LogEventSinks;

public class IikoSink : ILogEventSink
{
    private readonly IFormatProvider? _formatProvider;

    public IikoSink(IFormatProvider? formatProvider)
    {
        _formatProvider = formatProvider;
    }

    public void Emit(LogEvent logEvent)
    {
        var renderedMessage = logEvent.RenderMessage(_formatProvider);
        // Error and Fatal pass the exception along when one is attached, and otherwise log only
        // the text.
        if (logEvent.Level >= LogEventLevel.Error && logEvent.Exception != null)
        {
            PluginContext.Log.Error(renderedMessage, logEvent.Exception);
        }
        else if (logEvent.Level >= LogEventLevel.Error)
        {
            PluginContext.Log.Error(renderedMessage);
        }
        else if (logEvent.Level == LogEventLevel.Information)
        {
            PluginContext.Log.Info(renderedMessage);
        }
        else
        {
            PluginContext.Log.Warn(renderedMessage);
        }
    }
}
