/*
 * Stand-in for the host's API: the notifications a plugin subscribes to (order changed, moving to
 * the payment screen, a barcode scanned on the order screen).
 */
using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api;

/// <summary>
/// Host events a plugin can observe.
/// </summary>
public interface INotificationService
{
    /// <summary>Raised after an order changes, including when it is closed.</summary>
    IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

    /// <summary>Raised when the cashier moves an order to the payment screen.</summary>
    IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager,
        INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }

    /// <summary>Barcodes scanned while an order is open; handlers say whether they took the code.</summary>
    IBarcodeScannedNotification OrderEditBarcodeScanned { get; }
}

/// <summary>
/// A notification whose handlers return whether they handled the scanned barcode.
/// </summary>
public interface IBarcodeScannedNotification
{
    /// <summary>Adds a handler; disposing the result removes it.</summary>
    IDisposable Subscribe(
        Func<(string barcodeData, IOrder order, IOperationService operationService, IViewManager viewManager), bool> handler);
}
