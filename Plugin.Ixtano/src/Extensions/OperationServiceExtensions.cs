/*
 * Wrappers around the host's operation service that show error, notification and warning pop-ups
 * with the sender "Ixtano", print XML markup or plain text, and flag a delivery order as a
 * problem. The message helpers never throw. A null service or blank message is skipped, and
 * display errors are only logged. Default timeouts are 8, 2 and 4 seconds. The print helpers
 * require a service and show print errors to staff through the error message helper.
 */
namespace Plugin.Ixtano.App.Extensions
{
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Print;
    using Resto.Front.Api.Editors.Stubs;
    using Serilog;
    using System;
    using System.Xml.Linq;

    public static class OperationServiceExtensions
    {
        public static void AddErrorMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                // An explicit timeout wins; a missing one becomes 8 seconds. The message is logged
                // only after it was shown without error.
                timeout = timeout ?? TimeSpan.FromSeconds(8);
                if (operationService is null)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                // Calls the service's own three-argument method with the fixed sender name.
                operationService.AddErrorMessage(message, "Ixtano", timeout);

                Log.Information("Notification [ERROR] {Sender} {Timeout}: {Message}", "Ixtano", timeout, message);
            }
            catch (Exception exp)
            {
                Log.Error(exp, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, exp.Message);
            }
        }

        public static void AddNotificationMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                // Informational messages default to the shortest timeout, 2 seconds.
                timeout = timeout ?? TimeSpan.FromSeconds(2);
                if (operationService is null)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                operationService.AddNotificationMessage(message, "Ixtano", timeout);

                Log.Information("Notification [INFO] {Sender} {Timeout}: {Message}", "Ixtano", timeout, message);
            }
            catch (Exception exp)
            {
                Log.Error(exp, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, exp.Message);
            }
        }

        public static void AddWarningMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                // Warnings default to 4 seconds, between notifications and errors.
                timeout = timeout ?? TimeSpan.FromSeconds(4);
                if (operationService is null)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                operationService.AddWarningMessage(message, "Ixtano", timeout);

                Log.Information("Notification [WARN] {Sender} {Timeout}: {Message}", "Ixtano", timeout, message);
            }
            catch (Exception exp)
            {
                Log.Error(exp, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, exp.Message);
            }
        }

        /// <summary>
        /// Печатает документ
        /// </summary>
        public static void Print(this IOperationService operationService, XElement element)
        {
            if (operationService is null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            // The printer lookup sits outside the try, so an exception from it reaches the caller,
            // while errors in printing itself are caught below.
            var printer = operationService.TryGetDocumentPrinter((IRestaurantSection)null);

            try
            {
                var document = new Document
                {
                    Markup = element
                };

                // The markup is logged only after Print returns without throwing.
                operationService.Print(printer, document);
                Log.Information("Document print: {Document}", document.Markup);
            }
            catch (Exception exp)
            {
                Log.Error(exp, exp.Message);
                // The error is shown for 10 seconds and not rethrown, so callers go on as if
                // printing had finished.
                operationService.AddErrorMessage($"Печать чека не доступна из-за ошибки: {exp.Message}", TimeSpan.FromSeconds(10));
            }
        }

        public static void Print(this IOperationService operationService, string text)
        {
            if (operationService is null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            // Wraps the text in two nested left elements and sends it through the markup overload,
            // so it gets the same error handling.
            var element = new XElement("left",
                         new XElement("left", text));

            operationService.Print(element);
        }

        public static void SetDeliveryProblem(this IOperationService operationService, string comment, IOrder order)
        {
            if (operationService is null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            // Opens a fresh session, sets the problem comment and flag, and submits them together
            // with the plugin's credentials. An order that is not a delivery order stub becomes
            // null in the as cast.
            var editSession = operationService.CreateEditSession();
            editSession.ChangeDeliveryProblemComment(comment, order as IDeliveryOrderStub);
            editSession.ChangeDeliveryProblemStatus(true, order as IDeliveryOrderStub);

            operationService.SubmitChanges(Plugin.Ixtano.PluginContext.Credentials, editSession);
        }
    }
}
