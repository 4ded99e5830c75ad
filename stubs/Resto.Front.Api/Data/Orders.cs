/*
 * Stand-in for the host's API: orders, their items and guests, item and order statuses, and the
 * write-off options used when printed items are deleted.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.Data.Orders;

/// <summary>An order.</summary>
public interface IOrder
{
    /// <summary>Order id.</summary>
    Guid Id { get; }

    /// <summary>Order number, increasing from 1.</summary>
    int Number { get; }

    /// <summary>When the order was opened.</summary>
    DateTime OpenTime { get; }

    /// <summary>Order status.</summary>
    OrderStatus Status { get; }

    /// <summary>
    /// Items. A deleted unprinted item leaves the order; a printed item deleted with a write-off stays,
    /// with <see cref="IOrderRootItem.Deleted"/> set.
    /// </summary>
    IReadOnlyList<IOrderRootItem> Items { get; }

    /// <summary>Guests of the order.</summary>
    IReadOnlyList<IGuest> Guests { get; }
}

/// <summary>A top-level order item.</summary>
public interface IOrderRootItem
{
    /// <summary>Item id.</summary>
    Guid Id { get; }

    /// <summary>True once the item was deleted.</summary>
    bool Deleted { get; }

    /// <summary>Amount of the item.</summary>
    decimal Amount { get; }

    /// <summary>Printing status.</summary>
    OrderItemStatus Status { get; }

    /// <summary>Item comment, or null.</summary>
    string Comment { get; }
}

/// <summary>An item of one product.</summary>
public interface IOrderProductItem : IOrderRootItem
{
    /// <summary>The product.</summary>
    IProduct Product { get; }

    /// <summary>The product size, or null.</summary>
    IProductSize Size { get; }
}

/// <summary>A compound item (a dish made of components).</summary>
public interface IOrderCompoundItem : IOrderRootItem
{
    /// <summary>The main component.</summary>
    IOrderCompoundItemComponent PrimaryComponent { get; }
}

/// <summary>A component of a compound item.</summary>
public interface IOrderCompoundItemComponent
{
    /// <summary>The component's product.</summary>
    IProduct Product { get; }
}

/// <summary>A guest of an order.</summary>
public interface IGuest
{
    /// <summary>Guest id.</summary>
    Guid Id { get; }

    /// <summary>Guest name.</summary>
    string Name { get; }
}

/// <summary>A reason for deleting printed items.</summary>
public interface IRemovalType
{
    /// <summary>Removal type id.</summary>
    Guid Id { get; }

    /// <summary>Removal type name.</summary>
    string Name { get; }
}

/// <summary>Order status.</summary>
public enum OrderStatus
{
    /// <summary>Open.</summary>
    New,
    /// <summary>Bill printed.</summary>
    Bill,
    /// <summary>Paid and closed.</summary>
    Closed,
}

/// <summary>Item status.</summary>
public enum OrderItemStatus
{
    /// <summary>Added, not printed yet.</summary>
    Added,
    /// <summary>Printed (sent to the kitchen).</summary>
    Printed,
}

/// <summary>How deleted printed items are written off.</summary>
public sealed class WriteoffOptions
{
    private WriteoffOptions(IRemovalType removalType, string comment)
    {
        RemovalType = removalType;
        Comment = comment;
    }

    /// <summary>The removal type.</summary>
    public IRemovalType RemovalType { get; }

    /// <summary>Write-off comment, or null.</summary>
    public string Comment { get; }

    /// <summary>Write-off done by the host using the removal type.</summary>
    public static WriteoffOptions Auto(IRemovalType removalType, string comment) => new(removalType, comment);
}
