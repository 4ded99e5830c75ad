/*
 * Hooks the move to the payment screen: each time the cashier navigates to payment, the marketing
 * service creates a coupon for the order and then normalizes the order. The subscription is the
 * only state the handler keeps, and Dispose releases it. Failures are logged and swallowed, so
 * nothing escapes the notification callback.
 */
using System;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Handlers;

/// <summary>
/// Обработчик событий смены экрана
/// </summary>
[Precreation, UsedImplicitly]
public class ScreenChangedHandler : IEventsHandler, IDisposable
{
    #region Поля и свойства

    /// <summary>
    /// Логгер
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Сервис скидок по купонам
    /// </summary>
    private readonly IMarketingService _marketingService;

    /// <summary>
    /// Менеджер контейнеров дополнительных данных
    /// </summary>
    private readonly IExternalDataService _dataService;

    private readonly IOperationService _operationService;

    /// <summary>
    /// Отменяет подписки при закрытии плагина
    /// </summary>
    private readonly CompositeDisposable _disposable = new();

    #endregion

    #region Конструктор

    /// <summary>
    /// Обработчик событий смены экрана
    /// </summary>
    /// <param name="logger">Логгер</param>
    /// <param name="notificationService">Сервис событий сервера</param>
    /// <param name="marketingService">Сервис скидок по купонам</param>
    /// <param name="dataService">Менеджер контейнеров дополнительных данных</param>
    /// <param name="operationService">Операции с заказом</param>
    public ScreenChangedHandler(ILogger logger, INotificationService notificationService,
        IMarketingService marketingService, IExternalDataService dataService, IOperationService operationService)
    {
        _logger = logger;
        _marketingService = marketingService;
        _dataService = dataService;
        _operationService = operationService;

        // NavigatingToPaymentScreen delivers the order, point of sale, operation service, view
        // manager and operation context; only the order and the operation service are used.
        notificationService.NavigatingToPaymentScreen.Subscribe(NavigateHande).DisposeWith(_disposable);
    }

    #endregion

    #region Методы

    /// <summary>
    /// Обработчик открытия окна оплаты
    /// </summary>
    private void NavigateHande((Resto.Front.Api.Data.Orders.IOrder, Resto.Front.Api.Data.Organization.IPointOfSale,
        IOperationService, IViewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext) args)
    {
        // CreateCoupon must run first. NormalizeOrder then gets the order re-read by Id through
        // the operation service, so it sees the state after coupon creation instead of the
        // snapshot carried by the event.
        try
        {
            _marketingService.CreateCoupon(args.Item1, args.Item3);
            _marketingService.NormalizeOrder(args.Item3.TryGetOrderById(args.Item1.Id), args.Item3);
        }
        catch (Exception e)
        {
            // If CreateCoupon throws, NormalizeOrder is skipped. The exception is logged with the
            // class and method names and is not rethrown.
            _logger.Error(e, "[{class}.{method}]: {exMsg}", nameof(ScreenChangedHandler),
                nameof(NavigateHande), e.Message);
        }
    }

    #region IDisposable

    /// <inheritdoc />
    public void Dispose()
    {
        // Ends the payment screen subscription.
        _disposable.Dispose();
    }

    #endregion

    #endregion
}
