/*
 * Stand-in for the host's API (in-memory host): the host's own data classes. Products, sizes,
 * guests, removal types, credentials and the restaurant are plain immutable objects; orders and
 * items handed out are snapshots taken when they were read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory;

/// <summary>A product of the in-memory host.</summary>
public sealed class Product : IProduct
{
    internal Product(Guid id, string number, string name, IProductScale scale)
    {
        Id = id;
        Number = number;
        Name = name;
        Scale = scale;
    }

    /// <inheritdoc />
    public Guid Id { get; }

    /// <inheritdoc />
    public string Number { get; }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public IProductScale Scale { get; }

    /// <inheritdoc />
    public override string ToString() => $"{Number} {Name}";
}

/// <summary>A size scale; its first size is the default.</summary>
public sealed class ProductScale : IProductScale
{
    internal ProductScale(IEnumerable<string> sizeNames)
    {
        Sizes = sizeNames.Select(n => (IProductSize)new ProductSize(Guid.NewGuid(), n)).ToList();
        DefaultSize = Sizes.FirstOrDefault();
    }

    /// <inheritdoc />
    public IProductSize DefaultSize { get; }

    /// <inheritdoc />
    public IReadOnlyList<IProductSize> Sizes { get; }
}

/// <summary>An entity known by its id and name.</summary>
public abstract class NamedEntity
{
    internal NamedEntity(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary>Id.</summary>
    public Guid Id { get; }

    /// <summary>Name.</summary>
    public string Name { get; }
}

/// <summary>A product size.</summary>
public sealed class ProductSize : NamedEntity, IProductSize
{
    internal ProductSize(Guid id, string name) : base(id, name)
    {
    }
}

/// <summary>A guest.</summary>
public sealed class Guest : NamedEntity, IGuest
{
    internal Guest(Guid id, string name) : base(id, name)
    {
    }
}

/// <summary>A removal type.</summary>
public sealed class RemovalType : NamedEntity, IRemovalType
{
    internal RemovalType(Guid id, string name) : base(id, name)
    {
    }
}

/// <summary>Credentials of a user set up on the host.</summary>
public sealed class Credentials : ICredentials
{
    internal Credentials(string userName) => UserName = userName;

    /// <inheritdoc />
    public string UserName { get; }
}

/// <summary>The host's restaurant and terminal identity.</summary>
public sealed class Restaurant : IRestaurant
{
    internal Restaurant(Guid id, string name, Guid? departmentId, Guid terminalGroupId, Guid terminalId)
    {
        Id = id;
        Name = name;
        DepartmentId = departmentId;
        TerminalGroupId = terminalGroupId;
        TerminalId = terminalId;
    }

    /// <inheritdoc />
    public Guid Id { get; }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public Guid? DepartmentId { get; }

    /// <inheritdoc />
    public Guid TerminalGroupId { get; }

    /// <inheritdoc />
    public Guid TerminalId { get; }
}

/// <summary>The host's point of sale.</summary>
public sealed class PointOfSale : NamedEntity, IPointOfSale
{
    internal PointOfSale(Guid id, string name) : base(id, name)
    {
    }
}

/// <summary>The host's (headless) view manager, receipt printer and payment context.</summary>
internal sealed class HeadlessUi : IViewManager, IReceiptPrinter, INavigatingToPaymentScreenOperationContext
{
}

/// <summary>Snapshot of an order.</summary>
public sealed class Order : IOrder
{
    internal Order(Guid id, int number, DateTime openTime, OrderStatus status, IReadOnlyList<IOrderRootItem> items,
        IReadOnlyList<IGuest> guests)
    {
        Id = id;
        Number = number;
        OpenTime = openTime;
        Status = status;
        Items = items;
        Guests = guests;
    }

    /// <inheritdoc />
    public Guid Id { get; }

    /// <inheritdoc />
    public int Number { get; }

    /// <inheritdoc />
    public DateTime OpenTime { get; }

    /// <inheritdoc />
    public OrderStatus Status { get; }

    /// <inheritdoc />
    public IReadOnlyList<IOrderRootItem> Items { get; }

    /// <inheritdoc />
    public IReadOnlyList<IGuest> Guests { get; }
}

/// <summary>Snapshot of an order item, common part.</summary>
public abstract class OrderItem : IOrderRootItem
{
    internal OrderItem(ItemRecord record)
    {
        Id = record.Id;
        Deleted = record.Deleted;
        Amount = record.Amount;
        Status = record.Status;
        Comment = record.Comment;
    }

    /// <inheritdoc />
    public Guid Id { get; }

    /// <inheritdoc />
    public bool Deleted { get; }

    /// <inheritdoc />
    public decimal Amount { get; }

    /// <inheritdoc />
    public OrderItemStatus Status { get; }

    /// <inheritdoc />
    public string Comment { get; }
}

/// <summary>Snapshot of a product item.</summary>
public sealed class OrderProductItem : OrderItem, IOrderProductItem
{
    internal OrderProductItem(ItemRecord record) : base(record)
    {
        Product = record.Product;
        Size = record.Size;
    }

    /// <inheritdoc />
    public IProduct Product { get; }

    /// <inheritdoc />
    public IProductSize Size { get; }
}

/// <summary>Snapshot of a compound item.</summary>
public sealed class OrderCompoundItem : OrderItem, IOrderCompoundItem
{
    internal OrderCompoundItem(ItemRecord record) : base(record)
    {
        PrimaryComponent = new CompoundItemComponent(record.Product);
    }

    /// <inheritdoc />
    public IOrderCompoundItemComponent PrimaryComponent { get; }
}

/// <summary>A component of a compound item.</summary>
public sealed class CompoundItemComponent : IOrderCompoundItemComponent
{
    internal CompoundItemComponent(IProduct product) => Product = product;

    /// <inheritdoc />
    public IProduct Product { get; }
}

/// <summary>Mutable state of an item, kept inside the host.</summary>
internal sealed class ItemRecord
{
    public Guid Id;
    public IProduct Product;
    public IProductSize Size;
    public bool Compound;
    public decimal Amount;
    public OrderItemStatus Status;
    public bool Deleted;
    public string Comment;

    public ItemRecord Clone() => (ItemRecord)MemberwiseClone();

    public IOrderRootItem Snapshot() => Compound ? new OrderCompoundItem(this) : new OrderProductItem(this);
}

/// <summary>Mutable state of an order, kept inside the host.</summary>
internal sealed class OrderRecord
{
    public Guid Id;
    public int Number;
    public DateTime OpenTime;
    public OrderStatus Status;
    public List<ItemRecord> Items = new();
    public List<IGuest> Guests = new();
    public Dictionary<string, (string Value, bool IsPublic)> ExternalData = new();
    public DateTime? PricingTime;

    public OrderRecord Clone()
    {
        var copy = (OrderRecord)MemberwiseClone();
        copy.Items = Items.Select(i => i.Clone()).ToList();
        copy.Guests = Guests.ToList();
        copy.ExternalData = new Dictionary<string, (string, bool)>(ExternalData);
        return copy;
    }

    public IOrder Snapshot() =>
        new Order(Id, Number, OpenTime, Status, Items.Select(i => i.Snapshot()).ToList(), Guests.ToList());
}
