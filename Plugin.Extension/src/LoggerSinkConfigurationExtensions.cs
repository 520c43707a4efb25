/*
 * Lets a Serilog configuration add the iiko sink fluently through WriteTo, returning the
 * configuration for further chaining.
 */
using System;
using Plugin.Extension.LogEventSinks;
using Serilog;
using Serilog.Configuration;

namespace Plugin.Extension;

public static class LoggerSinkConfigurationExtensions
{
    public static LoggerConfiguration IikoSink(
        this LoggerSinkConfiguration loggerConfiguration,
        IFormatProvider? formatProvider = null)
    {
        return loggerConfiguration.Sink(new IikoSink(formatProvider));
    }
}
