/*
 * Starts the plugin by registering the Click and PayMe payment processors and a button handler.
 * Each disposable they return goes onto the caller's stack, and that same stack is then handed to
 * the workers so their subscriptions join it.
 */
using System;
using System.Collections.Generic;
using Plugin.Ixtano.App.Processors.Click;
using Plugin.Ixtano.App.Processors.PayMe;
using Plugin.Ixtano.App.Workers;
using Serilog;

namespace Plugin.Ixtano
{
    public static class Main
    {
        public static void Run(Stack<IDisposable> subscriptions)
        {
            Log.Information("Starting...");

            // A Stack pops in reverse order, so the handler pushed last comes off first.
            subscriptions.Push(ClickPaymentProcessor.Register());
            subscriptions.Push(ClickCallCenterPaymentProcessor.Register());
            subscriptions.Push(PayMePaymentProcessor.Register());
            subscriptions.Push(PayMeCallCenterPaymentProcessor.Register());
            subscriptions.Push(new App.Handlers.PluginButtonsHandler());

            Workers.Initialize(subscriptions);
        }

        public static void Stop()
        {
            Log.Information("Stoping...");
        }
    }
}
