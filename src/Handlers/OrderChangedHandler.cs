/*
 * Watches order change notifications and, for each non-null change whose order is Closed, asks the
 * sync service to send the new coupon for that order, then logs the result. Exceptions from
 * sending are caught and logged without Sentry, so a failing order does not surface as an error on
 * the Rx stream and end the subscription. The subscription is made in the constructor and held in
 * a composite disposable that Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Handlers
{
    [Precreation]
    public class OrderChangedHandler : IEventsHandler, IDisposable
    {
        private readonly ISyncService _syncService;
        private readonly ILogger _logger;

        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public OrderChangedHandler(
            ILogger logger,
            ISyncService syncService,
            INotificationService notificationService
        )
        {
            _logger = logger;
            _syncService = syncService;
            notificationService.OrderChanged
                .WhereNotNull()
                .Where(x => x.Entity.Status == OrderStatus.Closed)
                .Subscribe(CloseOrderHandle)
                .DisposeWith(_disposable);
        }

        private void CloseOrderHandle(EntityChangedEventArgs<IOrder> entityChangedEventArgs)
        {
            try
            {
                _syncService.SendNewCoupon(entityChangedEventArgs.Entity);
                // The success message is written only after SendNewCoupon returns without
                // throwing.
                _logger.Information(
                    "[{class}.{method}] order [{number}/{orderId}] is close. Send created coupon.",
                    nameof(OrderChangedHandler),
                    nameof(CloseOrderHandle), entityChangedEventArgs.Entity.Number,
                    entityChangedEventArgs.Entity.Id);
            }
            catch (Exception e)
            {
                // The error is logged with the order number and id so the failed coupon can be
                // traced to its order.
                _logger.WithoutSentry().Error(e,
                    "[{class}.{method}] Closed or send coupon data from order [{number}/{orderId}] is failed. {exMessage}",
                    nameof(OrderChangedHandler),
                    nameof(CloseOrderHandle), entityChangedEventArgs.Entity.Number, entityChangedEventArgs.Entity.Id,
                    e.Message);
            }
        }


        public void Dispose()
        {
           _disposable?.Dispose();
        }
    }
}
