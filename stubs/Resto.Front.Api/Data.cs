// Stand-in for the host's data and editor types (not the real host API): only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostTerminal { Guid Id { get; } string Name { get; } }
    public interface IRestaurant { string Name { get; } string DepartmentCode { get; } }
    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection { }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IDocumentPrinter { string Name { get; } }
    public class Document { public XElement Markup { get; set; } }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType { Guid Id { get; } string Name { get; } }
    public interface IPaymentItem { Guid Id { get; } IPaymentType Type { get; } decimal Sum { get; } }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Editors.Stubs;

    public enum OrderItemStatus { Added, PrintedNotCooking, CookingStarted }

    public interface IProduct { Guid Id { get; } string Name { get; } decimal? TaxPercent { get; } }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder, IDeliveryOrderStub
    {
        string Phone { get; }
        string ProblemComment { get; }
        bool HasProblem { get; }
    }

    public interface IOrderRootItem { Guid Id { get; } }

    public interface IOrderCookingItem : IOrderRootItem
    {
        OrderItemStatus Status { get; }
        DateTime? PrintTime { get; }
        DateTime? CookingStartTime { get; }
    }

    public interface IOrderModifierItem { IProduct Product { get; } decimal Amount { get; } decimal ResultSum { get; } }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem { IProduct Service { get; } decimal ResultSum { get; } }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus { Idle, Processing1 }

    public interface IKitchenOrder { Guid BaseOrderId { get; } IReadOnlyList<IKitchenOrderItem> Items { get; } }

    public interface IKitchenOrderItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
    }

    public interface IKitchenOrderModifierItem : IKitchenOrderItem { bool IsSeparate { get; } }
    public interface IKitchenOrderProductItem : IKitchenOrderItem { IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; } }
    public interface IKitchenOrderCompoundItemComponent { IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; } }

    public interface IKitchenOrderCompoundItem : IKitchenOrderItem
    {
        IReadOnlyList<IKitchenOrderModifierItem> CommonModifiers { get; }
        IKitchenOrderCompoundItemComponent PrimaryComponent { get; }
        IKitchenOrderCompoundItemComponent SecondaryComponent { get; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub { Guid Id { get; } }
    public interface IDeliveryOrderStub : IOrderStub { }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Editors.Stubs;

    /// <summary>Changes gathered here are applied together by IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order);
        /// <summary>isCheckExternalData is kept for the call's shape; it has no effect here.</summary>
        void AddOrderExternalData(string dataKey, string value, bool isCheckExternalData, IOrderStub order);
        void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order);
        void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order);
    }

    public interface ISubmittedEntities { }
}
