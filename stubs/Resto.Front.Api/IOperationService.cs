/*
 * Stand-in for the host's API: the operation service, through which a plugin reads orders and
 * products and changes orders (directly or through an edit session), and adds its buttons.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api;

/// <summary>
/// Reads and changes the host's orders and products.
/// </summary>
public interface IOperationService
{
    /// <summary>Current state of the order with this id, or null when there is none.</summary>
    IOrder TryGetOrderById(Guid orderId);

    /// <summary>The product with this id, or null when there is none.</summary>
    IProduct GetProductById(Guid productId);

    /// <summary>Every product the host knows.</summary>
    IReadOnlyList<IProduct> GetAllProducts();

    /// <summary>The restaurant (and terminal) the host runs in.</summary>
    IRestaurant GetHostRestaurant();

    /// <summary>Credentials of the user with this PIN; throws <see cref="UnauthorizedAccessException"/> for an unknown PIN.</summary>
    ICredentials GetCredentials(string pin);

    /// <summary>Removal types that may be used to delete printed items.</summary>
    IReadOnlyList<IRemovalType> GetActiveRemovalTypes();

    /// <summary>Value stored on the order under this key, or null.</summary>
    string TryGetOrderExternalData(IOrder order, string key);

    /// <summary>Starts a set of changes applied together by <see cref="SubmitChanges"/>.</summary>
    IEditSession CreateEditSession();

    /// <summary>Applies every change queued in the session, all or none.</summary>
    void SubmitChanges(IEditSession editSession, ICredentials credentials);

    /// <summary>Adds a product item to the order at once and returns it.</summary>
    IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest,
        IProductSize size, ICredentials credentials);

    /// <summary>Sets the comment of an order item.</summary>
    void ChangeOrderItemComment(string comment, IOrder order, IOrderRootItem item, ICredentials credentials);

    /// <summary>Deletes an item that has not been printed.</summary>
    void DeleteOrderItem(IOrder order, IOrderRootItem item, ICredentials credentials);

    /// <summary>Deletes printed items, writing them off as the options say.</summary>
    void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order,
        IEnumerable<IOrderRootItem> items, ICredentials credentials);

    /// <summary>Adds a button to the order edit screen; disposing the result removes it.</summary>
    IDisposable AddButtonToOrderEditScreen(string caption,
        Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);

    /// <summary>Adds a button to the plugins menu; disposing the result removes it.</summary>
    IDisposable AddButtonToPluginsMenu(string caption,
        Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
}
