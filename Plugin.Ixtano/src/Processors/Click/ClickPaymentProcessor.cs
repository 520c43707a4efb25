/*
 * Adds a Click payment type to the Resto.Front.Api front and routes each stage of a payment
 * through PluginContext.MerchantClient. CollectData asks the cashier for a phone number and stores
 * it in the payment data context. OnPaymentAdded reads that number back and either requests an
 * invoice for it or prints a receipt with a pay-link QR code. Pay shows a waiting view and, when a
 * second monitor exists, a guest QR view. ReturnPayment reverses a payment using data kept on the
 * order. Delivery orders are refused. Cancel and failure exceptions reach the front unchanged,
 * while other errors are logged or converted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Awesome.Iiko.ViewSession.Helpers;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Views;
using Plugin.Ixtano.App.Wpf.Views.GuestScreen;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Ixtano.App.Processors.Click
{
    /// <summary>
    /// Derives from MarshalByRefObject so the front can call the processor across an application
    /// domain boundary through a remoting proxy.
    /// </summary>
    internal sealed class ClickPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Public constant, so other code can refer to this payment system's key without an
        /// instance. PaymentSystemKey returns the same value.
        /// </summary>
        public const string PaymentKey = "clickpay";
        public string PaymentSystemKey => PaymentKey;

        public string PaymentSystemName => "Click external pay";

        public override object InitializeLifetimeService()
        {
            // A null lease makes the remoting lifetime unlimited, so the proxy the front holds
            // does not expire while the plugin is loaded.
            return null;
        }

        /// <summary>
        ///     для регистрации плагина.
        /// </summary>
        /// <returns></returns>
        public static IDisposable Register()
        {
            // Stays null when registration throws, so callers must accept a null handle instead of
            // a registration to dispose.
            IDisposable result = null;
            try
            {
                result = PluginContext.Operations.RegisterPaymentSystem(new ClickPaymentProcessor(), false);
                Log.Information("{ProcessorName} was registered.", nameof(ClickPaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                // A licence restriction is logged with the processor name and does not stop plugin
                // startup; the method still returns null.
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(ClickPaymentProcessor));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            return result;
        }

        /// <summary>
        ///     Для заполнения данных об оплате.
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            // The order's fiscalization check runs before any view opens, so an unsuitable order
            // fails without prompting the cashier.
            if (!order.CanClickFiscalize())
            {
                throw new PaymentActionFailedException("Невозможно фискализировать данный заказ");
            }

            // Delivery orders are sent to the call-center Click payment type. OnPaymentAdded
            // checks the same condition again.
            if (order is IDeliveryOrder)
            {
                throw new PaymentActionFailedException($"Зака доставки необходимо оплачивать через оплату с типом {ClickCallCenterPaymentProcessor.PaymentName}");
            }

            try
            {
                // Starts as a cancellation, so if the keyboard view ends without its confirm
                // callback running, the action counts as cancelled.
                Exception exception = new PaymentActionCancelledException();
                string phone = null;
                PluginContext.ViewSession.ShowView(() => PhoneKeyboardView.Generator("CLICK",
                    "Введите номер телефона для отправки ссылки на оплату", arg =>
                    {
                        // The confirm callback clears the pending exception and keeps the entered
                        // text as the phone before closing the view session.
                        exception = null;
                        phone = arg;
                        PluginContext.ViewSession.Close();
                    }, () =>
                    {
                        // The cancel callback sets a fresh cancellation, which the check after
                        // ShowView then throws.
                        exception = new PaymentActionCancelledException();
                        PluginContext.ViewSession.Close();
                    }));

                // Reads whatever state the view callbacks left behind once ShowView has returned.
                if (exception != null)
                {
                    throw exception;
                }

                // Stores the phone under the wrapper type that OnPaymentAdded asks the context
                // for. The phone may be empty, which OnPaymentAdded treats as no phone.
                context.SetCustomData(new PaymentCustomData<ClickPaymentCustomData>
                {
                    Data = new ClickPaymentCustomData
                    {
                        Phone = phone
                    }
                });
            }
            catch (PaymentActionCancelledException)
            {
                // Cancel and failure exceptions are rethrown so the front can abort or report the
                // payment.
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any other error is only logged and the method returns normally. If it happens
                // before SetCustomData, no phone is stored, so OnPaymentAdded later takes its
                // no-phone branch.
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        ///     Для обработки после добавления оплаты.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="cashier"></param>
        /// <param name="operationService"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            if (order is IDeliveryOrder)
            {
                // The payment item has already been added by this point, so it is deleted in its
                // own edit session before the exception is thrown. Otherwise the order would keep
                // the rejected item.
                var editSession = operationService.CreateEditSession();
                editSession.DeletePaymentItem(paymentItem, order);
                editSession.SubmitChanges(operationService);

                throw new PaymentActionFailedException($"Зака доставки необходимо оплачивать через оплату с типом {ClickCallCenterPaymentProcessor.PaymentName}");
            }

            // With null-conditional access, missing custom data, missing Data and a blank phone
            // all lead to the QR-receipt branch below.
            var paymentInfo = context.GetCustomData<PaymentCustomData<ClickPaymentCustomData>>();

            if (!string.IsNullOrWhiteSpace(paymentInfo?.Data?.Phone))
            {
                // The payment item id, as a string, identifies the invoice. The same id is used
                // for the pay link in the no-phone branch and in Pay.
                if (PluginContext.MerchantClient.CreateInvoice(paymentInfo.Data.Phone, paymentItem.Sum,
                    paymentItem.Id.ToString()))
                {
                    PluginContext.Operations.AddNotificationMessage(
                        $"Ссылка для оплаты была отправлена на номер: {paymentInfo.Data.Phone}.",
                        TimeSpan.FromSeconds(5));
                    // On success, the phone is kept in the order's external data under the payment
                    // item id before returning.
                    order.SetExternalData(paymentItem.Id.ToString(),
                        new ClickPaymentCustomData {Phone = paymentInfo.Data.Phone}, operationService);
                    return;
                }

                // When the invoice request returns false, the payment item is removed before the
                // failure is raised, as in the delivery case.
                var editSession = operationService.CreateEditSession();
                editSession.DeletePaymentItem(paymentItem, order);
                editSession.SubmitChanges(operationService);

                throw new PaymentActionFailedException(
                    "Не удалось провести операцию.\nПовторите позже или выберите другой тип оплаты.");
            }

            // Without a phone the payment stays applied. The cashier is told, and a receipt
            // carrying a pay-link QR code is printed for the guest.
            PluginContext.Operations.AddNotificationMessage("Оплата применена без номера телефона.",
                TimeSpan.FromSeconds(5));

            const string message = "Для заказа номер телефона не был указан.";
            var link = PluginContext.MerchantClient.GetPayLink(paymentItem.Sum, paymentItem.Id.ToString());
            // Builds the receipt markup: the message, an "np" element, a caption, and the QR
            // element produced from the link by GetQrCode.
            var printDocument = new XElement("left", new XElement("split", message),
                new XElement("np"),
                new XElement("split", "QR code для оплаты:"),
                link.GetQrCode());
            PluginContext.Operations.Print(printDocument);
        }

        /// <summary>
        ///     Для редактирования платежа.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="cashier"></param>
        /// <param name="operationService"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Returning false declines preliminary editing of a Click payment.
            return false;
        }

        /// <summary>
        ///     Для отмены платежа нашей службой.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        /// <summary>
        ///     Для тихо отмены платежа нашей службой.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="context"></param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        ///     Для возврата средств.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // orderId.Value throws when orderId is null. Because this happens before the try
            // block, that exception is not converted. The external data is looked up under the
            // payment type id as a string.
            var orderData = PluginContext.Operations.GetOrderById(orderId.Value)
                .GetExternalData<ClickPaymentCustomData>(paymentTypeId.ToString());

            try
            {
                // With no stored Click data for the order, the return ends quietly and the front
                // sees success.
                if (orderData == null)
                {
                    return;
                }

                // Asks the merchant service to reverse the stored PaymentId. Only a true result
                // counts as success.
                if (PluginContext.MerchantClient.PaymentReversal(orderData.PaymentId))
                {
                    return;
                }

                throw new PaymentActionFailedException(
                    "Не удалось выполнить возврат средств, повторите запрос позже.");
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                // Unexpected errors are logged and turned into a failure that carries the same
                // retry message as a refused reversal.
                throw new PaymentActionFailedException(
                    "Не удалось выполнить возврат средств, повторите запрос позже.");
            }
        }

        /// <summary>
        ///     Возможность тихой оплаты.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returning false reports that this processor does not take silent payments.
            return false;
        }

        /// <summary>
        ///     Для оплаты по QR-коду с ожиданием подтверждения.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="operationService"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Same pattern as CollectData: the result stays a cancellation unless the success
                // callback clears it.
                Exception exception = new PaymentActionCancelledException();
                GuestQrCodeView guestQrCodeView = null;
                // The pay link is built once and reused for each guest view state, so the QR code
                // stays the same across them.
                var qrValue = PluginContext.MerchantClient.GetPayLink(paymentItem.Sum, paymentItem.Id.ToString());
                // The non-breaking space keeps the last two words of the caption on one line.
                var description = "Отсканируйте QR-код для\u00A0оплаты Click";

                // The first callback runs on the waiting view's dispatcher thread. It opens the
                // guest QR view only when a non-primary screen is found.
                PluginContext.ViewSession.ShowView(() => WaitPayView.Generator("CLICK", "Ожидание оплаты гостя",
                    view => view.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (ScreenHelper.GetScreen(item => !item.Primary) != null)
                            {
                                // The "as" cast yields null if the generator returns another type.
                                // The next line then throws, and that error is only logged below.
                                guestQrCodeView = GuestQrCodeView.Generator() as GuestQrCodeView;
                                guestQrCodeView.Show();
                                guestQrCodeView.Model.SetNormalState("ОЖИДАЕТ ОПЛАТЫ", description, qrValue);
                            }
                            else
                            {
                                Log.Information(
                                    "There is no guest screen, a second monitor is required to display the QR-code");
                            }
                        }
                        catch (Exception e)
                        {
                            // A failing guest view is logged and does not stop the payment; the
                            // waiting view carries on without it.
                            Log.Information("Гостевое окно не удалось вывести: {ErrorMEssage}", e.Message);
                        }
                    }), () =>
                    {
                        // The success callback clears the exception and switches the guest view to
                        // the paid state on its own dispatcher. This runs only when a guest view
                        // exists.
                        exception = null;
                        guestQrCodeView?.Dispatcher.Invoke(() =>
                            guestQrCodeView?.Model.SetSuccessState("ОПЛАЧЕНО", description, qrValue));
                        PluginContext.ViewSession.Close();
                    }, () =>
                    {
                        // The cancel callback restores a cancellation and shows the cancelled
                        // state to the guest before the session closes.
                        exception = new PaymentActionCancelledException();
                        guestQrCodeView?.Dispatcher.Invoke(() =>
                            guestQrCodeView?.Model.SetFailState("ОТМЕНА", description, qrValue));
                        PluginContext.ViewSession.Close();
                    }, () => paymentItem.CheckClickPay(order, PluginContext.Operations)));

                // After ShowView returns, a background task waits two seconds so the guest can see
                // the final state, then closes the guest view on its dispatcher. It does nothing
                // when no guest view was opened.
                Task.Run(() =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                    guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Close());
                });

                // Throws a cancellation unless the success callback ran; the closing task goes on
                // independently.
                if (exception != null)
                {
                    throw exception;
                }
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                // Here unexpected errors become a cancellation, unlike ReturnPayment, which
                // reports them as a failure.
                throw new PaymentActionCancelledException();
            }
        }

        /// <summary>
        ///     Для возврата средств без заказа.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        ///     Для тихой оплаты.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="context"></param>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }
    }
}
