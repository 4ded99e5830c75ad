/*
 * Registers two buttons on the order edit screen and one in the plugins menu, and sends their
 * clicks to the view and marketing services. Both order buttons end in
 * IMarketingService.ProcessScannerResult with the current order and operation service. One always
 * asks for a code through the scan window. The other first reuses a coupon number stored on the
 * order and scans only when none is stored. The registrations returned by the operation service
 * are collected in one CompositeDisposable, so Dispose releases them together.
 */
using System;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Handlers;

/// <summary>
/// Обработчик событий плагина
/// </summary>
[Precreation, UsedImplicitly]
public class PluginButtonHandler : IEventsHandler, IDisposable
{
    #region Поля и свойства

    private readonly IViewService _viewService;

    private readonly ILogger _logger;

    private readonly IMarketingService _marketingService;

    private readonly Sdk.Wpf.Interfaces.IDialogService _dialogService;

    /// <summary>
    /// Менеджер контейнеров дополнительных данных
    /// </summary>
    private readonly IExternalDataService _externalDataService;

    /// <summary>
    /// Авторизованный пользователь
    /// </summary>
    private readonly ICredentials _cred;

    /// <summary>
    /// Holds the three button registrations made in the constructor, so Dispose can release them at
    /// once.
    /// </summary>
    private readonly CompositeDisposable _disposables = new CompositeDisposable();

    #endregion

    #region Конструктор

    /// <summary>
    /// Обработчик событий плагина
    /// </summary>
    /// <param name="operationService">Операции с заказом</param>
    /// <param name="viewService">Проводник по экранам плагина</param>
    /// <param name="logger">Логгер</param>
    /// <param name="marketingService">Сервис скидок по купонам</param>
    /// <param name="dialogService">Сервис запросов к пользователю</param>
    /// <param name="externalDataService">Менеджер контейнеров дополнительных данных</param>
    /// <param name="cred">Авторизованный пользователь</param>
    public PluginButtonHandler(IOperationService operationService, IViewService viewService, ILogger logger,
        IMarketingService marketingService, Sdk.Wpf.Interfaces.IDialogService dialogService,
        IExternalDataService externalDataService, ICredentials cred)
    {
        _viewService = viewService;
        _logger = logger;
        _marketingService = marketingService;
        _dialogService = dialogService;
        _cred = cred;
        _externalDataService = externalDataService;

        // Order screen buttons receive an (IOrder, IOperationService, IViewManager) tuple, and the
        // handlers use only the order and the operation service.
        operationService.AddButtonToOrderEditScreen("Scan coupon", ScanCoupon).DisposeWith(_disposables);
        operationService.AddButtonToOrderEditScreen("[Refill] Change items", RefillChanged).DisposeWith(_disposables);
        
        // The plugins menu button receives (IViewManager, IReceiptPrinter) and ignores both; it
        // only opens the configuration window.
        operationService.AddButtonToPluginsMenu("[Coupon service] Configuration", ShowConfigurationWindow)
            .DisposeWith(_disposables);
    }

    private void ShowConfigurationWindow((IViewManager, IReceiptPrinter) obj)
    {
        _viewService.ShowConfigurationWindow();
    }

    #endregion

    #region Методы

    private void ScanCoupon((IOrder, IOperationService, IViewManager) args)
    {
        var scanValue = _viewService.ShowScanWindow();
        _marketingService.ProcessScannerResult(scanValue, args.Item1, args.Item2);
    }

    private void RefillChanged((IOrder, IOperationService, IViewManager) args)
    {
        // Reads the JSON kept under the CouponExtData key of the order; an empty, whitespace or
        // null result counts as no stored coupon and falls back to the scan window.
        var couponData = _externalDataService.TryGetOrderExternalData("CouponExtData", args.Item1);

        if (string.IsNullOrWhiteSpace(couponData))
        {
            var scanValue = _viewService.ShowScanWindow();
            _marketingService.ProcessScannerResult(scanValue, args.Item1, args.Item2);
            return;
        }
        
        // The stored JSON is read as AddPositionResult, and its CouponNumber is prefixed with
        // cpn:: so the marketing service gets it through the same entry point as a scanned code;
        // for example, a stored number 123 becomes cpn::123.
        var coupon = JsonConvert.DeserializeObject<AddPositionResult>(couponData);

        _marketingService.ProcessScannerResult("cpn::" + coupon.CouponNumber, args.Item1, args.Item2);
    }

    #region IDisposable

    /// <inheritdoc />
    public void Dispose()
    {
        _disposables?.Dispose();
    }

    #endregion

    #endregion
}
