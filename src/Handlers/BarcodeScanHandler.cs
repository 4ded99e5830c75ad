/*
 * Forwards each barcode scanned while an order is being edited to the marketing service, and
 * returns that service's boolean result to the notification stream. The subscription is made in
 * the constructor and held in a composite disposable, so disposing the handler ends it.
 */
using System;
using System.Reactive.Disposables;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Handlers;

[Precreation]
public class BarcodeScanHandler : IEventsHandler, IDisposable
{
    private readonly ILogger _logger;
    private readonly IMarketingService _marketingService;
    private readonly CompositeDisposable _disposables = new ();

    public BarcodeScanHandler(
        ILogger logger,
        IMarketingService marketingService,
        INotificationService notificationService)
    {
        _logger = logger;
        _marketingService = marketingService;

        notificationService.OrderEditBarcodeScanned
            .Subscribe(ScanHandler)
            .DisposeWith(_disposables);
    }

    /// <summary>
    /// Only the barcode text, the order and the operation service are passed on; the view manager
    /// in the tuple is not used.
    /// </summary>
    private bool ScanHandler((string barcodeData, Resto.Front.Api.Data.Orders.IOrder order,
        IOperationService operationService, Resto.Front.Api.UI.IViewManager viewManager) arg)
    {
        return _marketingService.ProcessScannerResult(arg.barcodeData,
            arg.order,
            arg.operationService);
    }

    public void Dispose()
    {
        _disposables.Dispose();
    }
}
