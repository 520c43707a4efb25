// Stand-in for the host's plug-in API (not the real host API): only the members the plug-in uses.
// The in-memory host behind it is Resto.Front.Api.Host.FrontHost.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    /// <summary>Set by FrontHost.Install.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
        public static IServiceProvider Services { get; internal set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface ILicensingService { }
    public interface IReceiptPrinter { }

    public interface IPluginIntegrationService { string GetConfigsDirectoryPath(); }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(PaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated { get; }
    }

    public interface IPaymentDataContext
    {
        void SetCustomData<T>(T data);
        T GetCustomData<T>();
    }

    public interface IOperationService
    {
        IHostTerminal GetHostTerminal();
        IRestaurant GetHostRestaurant();
        /// <summary>Throws System.Security.Authentication.AuthenticationException for an unknown PIN.</summary>
        ICredentials AuthenticateByPin(string pin);
        /// <summary>Orders are never deleted or closed here, so both flags leave the result as it is.</summary>
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false);
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        /// <summary>Always throws LicenseRestrictionException: the plug-in's licence module is not granted.</summary>
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool allowReturnWithoutOrder = false);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        void AddErrorMessage(string message, string sender, TimeSpan? timeout);
        void AddWarningMessage(string message, string sender, TimeSpan? timeout);
        void AddNotificationMessage(string message, string sender, TimeSpan? timeout);
        IDocumentPrinter TryGetDocumentPrinter(IRestaurantSection section);
        void Print(IDocumentPrinter printer, Document document);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);
        void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<IOrderCookingItem> items);
        void StartProductsCooking(ICredentials credentials, IOrder order, IEnumerable<IOrderCookingItem> items);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();
        void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderItem> items,
            IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status);
    }

    /// <summary>The calls the host makes on a registered external payment system.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception { public PaymentActionFailedException(string message) : base(message) { } }
    public class PaymentActionCancelledException : Exception { public PaymentActionCancelledException(string message = "The payment action was cancelled.") : base(message) { } }
    public class EntityAlreadyInUseException : Exception { public EntityAlreadyInUseException(string message) : base(message) { } }
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        /// <summary>Returns what the cashier typed, or null when cancelled.</summary>
        string ShowPasswordPopup(string title);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public class PaymentScreenUpdatedContext
    {
        public PaymentScreenUpdatedContext(Guid orderId, IReadOnlyList<IPaymentItem> payments) { OrderId = orderId; Payments = payments; }
        public Guid OrderId { get; }
        public IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    using Resto.Front.Api.Host;

    public static class OperationServiceExtensions
    {
        /// <summary>Runs edit with the order open in the cashier's editor and an operation service whose
        /// SubmitChanges may change that order. Throws NotSupportedException when no order is open.</summary>
        public static void TryEditCurrentOrder(this IOperationService operations, Action<(IOrder order, IOperationService operations)> edit)
            => FrontHost.Of(operations).EditCurrentOrder(edit);

        /// <summary>The value stored under key on the order's current version, or null.</summary>
        public static string TryGetOrderExternalDataByKey(this IOperationService operations, IOrder order, string key)
            => FrontHost.Of(operations).GetExternalData(order.Id, key);
    }
}
