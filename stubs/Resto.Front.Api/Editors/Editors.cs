/*
 * Stand-in for the host's API: edit sessions, which queue order changes that the host applies
 * together on submit, and the stub of an item that will exist after submit.
 */
using System;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    /// <summary>Queued order changes, applied by <see cref="IOperationService.SubmitChanges"/>.</summary>
    public interface IEditSession
    {
        /// <summary>True when at least one change is queued.</summary>
        bool HasChanges { get; }

        /// <summary>Queues a new product item and returns its stub.</summary>
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest,
            IProductSize size);

        /// <summary>Queues the deletion of an unprinted item.</summary>
        void DeleteOrderItem(IOrder order, IOrderRootItem item);

        /// <summary>Queues a change of the time the order is priced at.</summary>
        void ChangeOrderPricingTime(DateTime pricingTime, IOrder order);

        /// <summary>Queues storing a value on the order under a key.</summary>
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>A product item queued in an edit session.</summary>
    public interface INewOrderProductItemStub
    {
        /// <summary>Id the item has once the session is submitted.</summary>
        Guid Id { get; }
    }
}
