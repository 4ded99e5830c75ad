/*
 * Stand-in for the host's API (in-memory host): an edit session. It only records the changes; the
 * host checks and applies them, all or none, when the session is submitted.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.InMemory;

/// <summary>Changes queued for the in-memory host.</summary>
internal sealed class EditSession : IEditSession
{
    private readonly List<(Guid OrderId, Action<OrderRecord> Apply)> _changes = new();

    public EditSession(FrontHost host) => Host = host;

    /// <summary>The host that created the session.</summary>
    public FrontHost Host { get; }

    /// <summary>True once the session was submitted.</summary>
    public bool Submitted { get; set; }

    /// <summary>The queued changes, in order.</summary>
    public IReadOnlyList<(Guid OrderId, Action<OrderRecord> Apply)> Changes => _changes;

    /// <inheritdoc />
    public bool HasChanges => _changes.Count > 0;

    /// <inheritdoc />
    public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest,
        IProductSize size)
    {
        CheckOpen(order);
        if (product == null) throw new ArgumentNullException(nameof(product));
        var stub = new NewItemStub(Guid.NewGuid());
        _changes.Add((order.Id, o => Host.AddItemCore(o, stub.Id, amount, product, guest, size, false)));
        return stub;
    }

    /// <inheritdoc />
    public void DeleteOrderItem(IOrder order, IOrderRootItem item)
    {
        CheckOpen(order);
        if (item == null) throw new ArgumentNullException(nameof(item));
        var itemId = item.Id;
        _changes.Add((order.Id, o => Host.DeleteItemCore(o, itemId)));
    }

    /// <inheritdoc />
    public void ChangeOrderPricingTime(DateTime pricingTime, IOrder order)
    {
        CheckOpen(order);
        _changes.Add((order.Id, o => o.PricingTime = pricingTime));
    }

    /// <inheritdoc />
    public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order)
    {
        CheckOpen(order);
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("The key is empty.", nameof(key));
        if (value == null) throw new ArgumentNullException(nameof(value));
        _changes.Add((order.Id, o => o.ExternalData[key] = (value, isPublic)));
    }

    private void CheckOpen(IOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        if (Submitted) throw new InvalidOperationException("The edit session was already submitted.");
    }

    private sealed class NewItemStub : INewOrderProductItemStub
    {
        public NewItemStub(Guid id) => Id = id;

        public Guid Id { get; }
    }
}
