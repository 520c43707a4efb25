// The in-memory host's data (a stand-in, not the real host): orders, items, payments, kitchen orders.
// A driver builds order items with the public classes below. A published order is never changed:
// every change makes a copy that replaces it (see FrontHost.Commit).
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Host
{
    public sealed class Product : IProduct
    {
        public Product(Guid id, string name, decimal? taxPercent = null) { Id = id; Name = name; TaxPercent = taxPercent; }
        public Guid Id { get; }
        public string Name { get; }
        public decimal? TaxPercent { get; }
    }

    public sealed class ModifierItem : IOrderModifierItem
    {
        /// <param name="isSeparate">whether the kitchen order shows it as a separate modifier</param>
        public ModifierItem(Product product, decimal amount, decimal resultSum, bool isSeparate = false)
        { Product = product; Amount = amount; ResultSum = resultSum; IsSeparate = isSeparate; }
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal ResultSum { get; }
        public bool IsSeparate { get; }
    }

    public abstract class CookingItem : IOrderCookingItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public OrderItemStatus Status { get; internal set; }
        public DateTime? PrintTime { get; internal set; }
        public DateTime? CookingStartTime { get; internal set; }
        internal CookingItem Copy() => (CookingItem)MemberwiseClone();
        internal abstract decimal Total { get; }
    }

    public sealed class ProductItem : CookingItem, IOrderProductItem
    {
        public ProductItem(Product product, decimal amount, decimal resultSum, params ModifierItem[] modifiers)
        { Product = product; Amount = amount; ResultSum = resultSum; AssignedModifiers = modifiers; }
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal ResultSum { get; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        internal override decimal Total => ResultSum + AssignedModifiers.Sum(m => m.ResultSum);
    }

    public sealed class CompoundComponent : IOrderCompoundItemComponent
    {
        public CompoundComponent(Product product, decimal resultSum, params ModifierItem[] modifiers)
        { Product = product; ResultSum = resultSum; Modifiers = modifiers; }
        public IProduct Product { get; }
        public decimal ResultSum { get; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public sealed class CompoundItem : CookingItem, IOrderCompoundItem
    {
        public CompoundItem(CompoundComponent primary, CompoundComponent secondary, decimal amount, params ModifierItem[] commonModifiers)
        { PrimaryComponent = primary; SecondaryComponent = secondary; Amount = amount; CommonModifiers = commonModifiers; }
        public decimal Amount { get; }
        public IOrderCompoundItemComponent PrimaryComponent { get; }
        public IOrderCompoundItemComponent SecondaryComponent { get; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        internal override decimal Total => new[] { PrimaryComponent, SecondaryComponent }.Where(c => c != null)
            .Sum(c => c.ResultSum + c.Modifiers.Sum(m => m.ResultSum)) + CommonModifiers.Sum(m => m.ResultSum);
    }

    public sealed class ServiceItem : IOrderServiceItem
    {
        public ServiceItem(Product service, decimal resultSum) { Service = service; ResultSum = resultSum; }
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Service { get; }
        public decimal ResultSum { get; }
    }

    internal sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Key { get; set; }
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    internal sealed class Employee : ICredentials
    {
        public string Pin { get; set; }
    }

    internal class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public List<IOrderRootItem> ItemList = new List<IOrderRootItem>();
        public List<IPaymentItem> PaymentList = new List<IPaymentItem>();
        public Dictionary<string, string> ExternalData = new Dictionary<string, string>();
        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public decimal ResultSum => ItemList.Sum(i => i is CookingItem c ? c.Total : ((ServiceItem)i).ResultSum);

        public Order Copy()
        {
            var copy = (Order)MemberwiseClone();
            copy.ItemList = new List<IOrderRootItem>(ItemList);
            copy.PaymentList = new List<IPaymentItem>(PaymentList);
            copy.ExternalData = new Dictionary<string, string>(ExternalData);
            return copy;
        }

        /// <summary>Replaces a cooking item of this copy by a changed copy of it.</summary>
        public void ChangeItem(Guid itemId, Action<CookingItem> change)
        {
            var index = ItemList.FindIndex(i => i.Id == itemId && i is CookingItem);
            if (index < 0) throw new InvalidOperationException($"Order {Number} has no cooking item {itemId}.");
            var item = ((CookingItem)ItemList[index]).Copy();
            change(item);
            ItemList[index] = item;
        }
    }

    internal sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public string Phone { get; set; }
        public string ProblemComment { get; set; }
        public bool HasProblem { get; set; }
    }

    internal sealed class SubmittedEntities : Editors.ISubmittedEntities { }

    // Kitchen orders are live objects: only their statuses change, under the host's lock.
    internal sealed class KitchenOrder : IKitchenOrder
    {
        public Guid BaseOrderId { get; set; }
        public IReadOnlyList<IKitchenOrderItem> Items { get; set; }
    }

    internal class KitchenItem : IKitchenOrderItem
    {
        public Guid Id { get; set; }
        public bool Deleted { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
    }

    internal sealed class KitchenModifier : KitchenItem, IKitchenOrderModifierItem { public bool IsSeparate { get; set; } }
    internal sealed class KitchenProduct : KitchenItem, IKitchenOrderProductItem { public IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; set; } }
    internal sealed class KitchenComponent : IKitchenOrderCompoundItemComponent { public IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; set; } }

    internal sealed class KitchenCompound : KitchenItem, IKitchenOrderCompoundItem
    {
        public IReadOnlyList<IKitchenOrderModifierItem> CommonModifiers { get; set; }
        public IKitchenOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IKitchenOrderCompoundItemComponent SecondaryComponent { get; set; }
    }
}
