/*
 * The plugin's start class: the host creates it and disposes it. It builds every service, joins
 * them to the host and starts storage, the message bus and the sync with the coupon service. No WPF
 * type is loaded here: windows are made by the view service when one is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Handlers;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;

[assembly: InternalsVisibleTo("Plugin.App.Tests")]

namespace Plugin.App;

/// <summary>
/// Точка входа плагина
/// </summary>
public class CouponPlugin : IFrontPlugin
{
    #region Поля и свойства

    private readonly Serilog.Core.Logger _logger;
    private readonly PluginConfigurationService _configurationService;
    private readonly StorageService _storageService;
    private readonly ClientCouponService _clientCouponService;
    private readonly MessageBusHandler _messageBusHandler;
    private readonly SyncService _syncService;
    private readonly MarketingService _marketingService;
    private readonly CachingService _appCache;
    private readonly List<IDisposable> _handlers = new List<IDisposable>();

    /// <summary>
    /// Сервис скидок по купонам, для вызовов извне
    /// </summary>
    public IMarketingService MarketingService => _marketingService;

    /// <summary>
    /// Синхронизация с сервисом купонов
    /// </summary>
    internal ISyncService SyncService => _syncService;

    /// <summary>
    /// Настройки плагина
    /// </summary>
    internal PluginConfigurationService ConfigurationService => _configurationService;

    /// <summary>
    /// Локальное хранилище
    /// </summary>
    internal IStorageService StorageService => _storageService;

    #endregion

    #region Конструктор

    /// <summary>
    /// Создаётся хостом
    /// </summary>
    public CouponPlugin()
        : this(null)
    {
    }

    /// <param name="viewService">Окна плагина; null - окна WPF</param>
    internal CouponPlugin(IViewService viewService)
    {
        var operations = PluginContext.Operations;
        var notifications = PluginContext.Notifications;

        _logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(Path.Combine(PluginContext.DataFolder, "logs", "coupon_plugin.log"))
            .CreateLogger();

        _configurationService = new PluginConfigurationService(new GeneralTerminalInfo(operations), operations);
        _storageService = new StorageService(Path.Combine(PluginContext.DataFolder, "coupons.db"));
        _clientCouponService = new ClientCouponService(_logger, _configurationService);
        _messageBusHandler = new MessageBusHandler(_logger, _configurationService);
        var credentials = PluginContext.GetCredentials(new GeneralConstantsService().IikoUserPin);
        var externalDataService = new ExternalDataService(operations, credentials);
        _syncService = new SyncService(_logger, _configurationService, _clientCouponService, _storageService,
            _messageBusHandler, operations, externalDataService);

        // Each start has a cache of its own, not the process-wide default one.
        _appCache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
        viewService ??= new ViewService(_logger, _configurationService);
        _marketingService = new MarketingService(_logger, _syncService, new AssortmentService(operations),
            _appCache, operations, credentials, externalDataService, viewService, _configurationService);

        _handlers.Add(new PluginButtonHandler(operations, viewService, _logger, _marketingService,
            new MessageBoxDialogService(), externalDataService, credentials));
        _handlers.Add(new BarcodeScanHandler(_logger, _marketingService, notifications));
        _handlers.Add(new OrderChangedHandler(_logger, _syncService, notifications));
        _handlers.Add(new ScreenChangedHandler(_logger, notifications, _marketingService, externalDataService,
            operations));

        _messageBusHandler.Start();
        _syncService.Start();
    }

    #endregion

    #region IDisposable

    /// <inheritdoc />
    public void Dispose()
    {
        _handlers.ForEach(x => x.Dispose());
        _marketingService.Dispose();
        _syncService.Dispose();
        _messageBusHandler.Dispose();
        _clientCouponService.Dispose();
        _storageService.Dispose();
        _appCache.CacheProvider.Dispose();
        _logger.Dispose();
    }

    #endregion
}
