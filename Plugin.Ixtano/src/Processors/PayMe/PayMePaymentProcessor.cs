/*
 * Implements a PayMe payment system for orders that are not deliveries. CollectData asks the
 * cashier for a phone number and stores it in the payment data context. OnPaymentAdded then
 * creates a PayMe receipt and texts the pay link to that phone or prints it as a QR code, saving
 * the receipt Id as order external data keyed by the payment item Id. Pay reads that receipt Id
 * back and shows a waiting view that polls payment status and mirrors the QR code on a second
 * screen; ReturnPayment cancels the receipt. Delivery orders are rejected in favour of the
 * call-center payment type.
 */
using Awesome.Iiko.ViewSession.Helpers;
using Clients.PayMe.Enums;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Views;
using Plugin.Ixtano.App.Wpf.Views.GuestScreen;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Processors.PayMe
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the object be used by reference across
    /// application-domain boundaries instead of being copied.
    /// </summary>
    internal sealed class PayMePaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Key by which the host identifies this payment system, exposed through PaymentSystemKey.
        /// </summary>
        public const string PaymentKey = "paymepay";

        /// <summary>
        /// Returning null gives the remoting lease an unlimited lifetime, so the reference held
        /// across the domain boundary does not expire while the payment system is registered.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string PaymentSystemKey => PaymentKey;
        public string PaymentSystemName => "PayMe external pay";

        /// <summary>
        /// Returns the disposable from RegisterPaymentSystem, or null when registration throws; a
        /// license restriction and other exceptions are only logged.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable result = null;

            try
            {
                result = PluginContext.Operations.RegisterPaymentSystem(new PayMePaymentProcessor());
                Log.Information("{ProcessorName} was registered.", nameof(PayMePaymentProcessor));
            }
            catch (LicenseRestrictionException e)
            {
                Log.Error(e, "{ProcessorName} was not registered.", nameof(PayMePaymentProcessor));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            return result;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            // Both checks run before any UI, so orders that cannot be fiscalized and delivery
            // orders fail at once with PaymentActionFailedException.
            if (!order.CanPayMeFiscalize())
            {
                throw new PaymentActionFailedException("Невозможно фискализировать данный заказ");
            }

            if (order is IDeliveryOrder)
            {
                throw new PaymentActionFailedException(
                    $"Зака доставки необходимо оплачивать через оплату с типом {PayMeCallCenterPaymentProcessor.PaymentName}");
            }

            try
            {
                // Starts as a cancellation so that closing the keyboard view without either
                // callback still cancels; only the confirm callback clears it.
                Exception exception = new PaymentActionCancelledException();
                string phone = null;
                // The check after ShowView relies on the keyboard view having closed and its
                // callbacks having run by the time ShowView returns.
                PluginContext.ViewSession.ShowView(() => PhoneKeyboardView.Generator(
                    "PAYME",
                    "Введите номер телефона для отправки ссылки на оплату",
                    arg =>
                    {
                        exception = null;
                        // The entered value is stored as given; a blank value later means
                        // OnPaymentAdded sends no SMS.
                        phone = arg;
                        PluginContext.ViewSession.Close();
                    },
                    () =>
                    {
                        exception = new PaymentActionCancelledException();
                        PluginContext.ViewSession.Close();
                    }));

                if (exception != null)
                {
                    throw exception;
                }

                // The phone reaches OnPaymentAdded through the payment data context.
                context.SetCustomData(new PaymentCustomData<PayMePaymentCustomData>()
                {
                    Data = new PayMePaymentCustomData()
                    {
                        Phone = phone
                    }
                });
            }
            catch (PaymentActionCancelledException)
            {
                // Cancellation and failure exceptions pass through unchanged; any other exception
                // is logged and turned into a cancellation.
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                throw new PaymentActionCancelledException();
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // The delivery order's payment item is deleted in its own edit session before failing,
            // so it does not stay on the order.
            if (order is IDeliveryOrder)
            {
                var editSession = operationService.CreateEditSession();
                editSession.DeletePaymentItem(paymentItem, order);
                editSession.SubmitChanges(operationService);
                throw new PaymentActionFailedException(
                    $"Зака доставки необходимо оплачивать через оплату с типом {PayMeCallCenterPaymentProcessor.PaymentName}");
            }

            // May be null; the null-conditional reads below then treat it the same as having no
            // phone.
            var customData = context.GetCustomData<PaymentCustomData<PayMePaymentCustomData>>();

            try
            {
                var sendSmsInvoice = !string.IsNullOrWhiteSpace(customData?.Data?.Phone);
                // The receipt is keyed by the order Id with the payment item's sum and the order's
                // sell details; a null anywhere in the response leads to the deletion and failure
                // further down.
                var receipt = PluginContext.ReceiptClient.CreateReceipt(order.Id.ToString(), paymentItem.Sum, order.ToDetail(ReceiptType.Sell))?.Data?.Result?.Receipt;
                if (receipt is { State: ReceiptState.Ok })
                {
                    PluginContext.Operations.AddNotificationMessage("Оплата успешно создана.", TimeSpan.FromSeconds(5));

                    if (sendSmsInvoice)
                    {
                        if (PluginContext.ReceiptClient.SendSmsInvoice(receipt.Id, customData.Data.Phone)?.Data?.Result?.Success == true)
                        {
                            PluginContext.Operations.AddNotificationMessage("Ссылка для оплаты была отправлена на номер: " + customData.Data.Phone + ".", TimeSpan.FromSeconds(5));
                        }
                        else
                        {
                            PluginContext.Operations.AddErrorMessage("Отправить ссылку на номер не удалось.", TimeSpan.FromSeconds(8));
                            // Clearing the flag makes a failed SMS fall back to the printed QR
                            // code, the same path as having no phone.
                            sendSmsInvoice = false;
                        }
                    }
                    else
                    {
                        PluginContext.Operations.AddNotificationMessage("Оплата применена без номера телефона.", TimeSpan.FromSeconds(5));
                    }

                    if (!sendSmsInvoice)
                    {
                        var text = "Для заказа номер телефона не был указан.";
                        var payLink = PluginContext.PayMeConfig.GetPayLink(receipt.Id);
                        // Printed markup holds two text lines and the QR code of the pay link
                        // built from the receipt Id.
                        var printData = new XElement("left",
                            new XElement("split", text),
                            new XElement("np"),
                            new XElement("split", "QR code для оплаты:"),
                            payLink.GetQrCode());
                        PluginContext.Operations.Print(printData);
                    }

                    // Saved under the payment item's Id string, which Pay reads back with the same
                    // key; the phone stored here may be null.
                    order.SetExternalData(paymentItem.Id.ToString(), new PayMePaymentCustomData
                    {
                        Phone = customData?.Data?.Phone,
                        ReceiptId = receipt.Id
                    }, operationService);
                    return;
                }

                // Reached when the receipt is missing or not in the Ok state, so the payment item
                // is removed before failing.
                var editSession = operationService.CreateEditSession();
                editSession.DeletePaymentItem(paymentItem, order);
                editSession.SubmitChanges(operationService);
                throw new PaymentActionFailedException("Не удалось провести операцию.\nПовторите позже или выберите другой тип оплаты.");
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
                // Unexpected errors become a cancellation rather than a failure.
                Log.Error(e, e.Message);
                throw new PaymentActionCancelledException();
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Requires orderId to have a value, since Value throws InvalidOperationException on
            // null; the external data is looked up under the payment type's Id string.
            var order = PluginContext.Operations.GetOrderById(orderId.Value);
            var customData = order.GetExternalData<PayMePaymentCustomData>(paymentTypeId.ToString());
            try
            {
                var receipt = PluginContext.ReceiptClient.CancelReceipt(customData.ReceiptId)?.Data?.Result?.Receipt;
                // Only a receipt that comes back in the CancelledByUser state counts as refunded;
                // a null response or any other state fails.
                if (receipt?.State != ReceiptState.CancelledByUser)
                {
                    throw new PaymentActionFailedException("Не удалось выполнить возврат средств, повторите запрос позже.");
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
                // Unlike the other methods here, unexpected errors in a refund become a failure,
                // not a cancellation.
                throw new PaymentActionFailedException("Не удалось выполнить возврат средств, повторите запрос позже.");
            }
        }

        /// <summary>
        /// Reports silent payment as unavailable for every sum and order.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Reads the receipt Id that OnPaymentAdded saved under this payment item's Id.
            var customData = order.GetExternalData<PayMePaymentCustomData>(paymentItem.Id.ToString());
            try
            {
                // Cancellation is the default, and only the success callback clears it, so any
                // other way the waiting view closes cancels the payment.
                Exception exception = new PaymentActionCancelledException();
                GuestQrCodeView guestQrCodeView = null;
                // The same pay link is shown as the QR code on the guest screen.
                string qrValue = PluginContext.PayMeConfig.GetPayLink(customData.ReceiptId);
                var description = "Отсканируйте QR-код для\u00A0оплаты PayMe";
                PluginContext.ViewSession.ShowView(() => WaitPayView.Generator(
                    "PAYME",
                    "Ожидание оплаты гостя",
                    view => view.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (ScreenHelper.GetScreen(item => !item.Primary) != null)
                            {
                                guestQrCodeView = GuestQrCodeView.Generator() as GuestQrCodeView;
                                guestQrCodeView.Show();
                                guestQrCodeView.Model.SetNormalState("ОЖИДАЕТ ОПЛАТЫ", description, qrValue);
                            }
                            else
                            {
                                Log.Information("There is no guest screen, a second monitor is required to display the QR-code");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Information("Гостевое окно не удалось вывести: {ErrorMEssage}", e.Message);
                        }
                    }),
                    () =>
                    {
                        exception = null;
                        // The guest view stays null when no second screen was found, hence the
                        // null-conditional calls in both callbacks.
                        guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Model.SetSuccessState("ОПЛАЧЕНО", description, qrValue));
                        PluginContext.ViewSession.Close();
                    },
                    () =>
                    {
                        exception = new PaymentActionCancelledException();
                        guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Model.SetFailState("ОТМЕНА", description, qrValue));
                        PluginContext.ViewSession.Close();
                    },
                    () => paymentItem.CheckPayMePay(order, customData.ReceiptId)));

                // Closes the guest window after a 2-second pause on a background task, so the
                // guest briefly sees the final paid or cancelled state.
                Task.Run(() =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                    guestQrCodeView?.Dispatcher.Invoke(() =>
                    {
                        guestQrCodeView?.Close();
                    });
                });

                // Thrown only after the guest window's closing is scheduled, so that window also
                // closes on cancellation.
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
                throw new PaymentActionCancelledException();
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
        }
    }
}
