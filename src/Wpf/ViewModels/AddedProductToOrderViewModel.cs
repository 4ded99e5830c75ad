/*
 * A view model that shows coupon campaigns and their positions, lets the user choose how many of
 * each position to add, and then edits the order. The constructor keeps only coupons that have
 * positions, resets their selection state and wires the commands. The add, subtract and select
 * handlers change counts on the view's dispatcher and then call UpdateCanSelect on the parent
 * coupon. Apply removes order items matching any coupon position, adds the selected products in
 * one edit session, tags them with a comment and passes the outcome to the result callback. Cancel
 * reports a CancelOperationException through the error callback instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.App.Models.Sync;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;
using Serilog;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels
{
    public class AddedProductToOrderViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger, IDisposable
    {
        #region Property

        /// <summary>
        /// Holds only coupons with at least one position, and each position links back to its
        /// coupon through ParentCoupon. Dispose clears it on the view's dispatcher.
        /// </summary>
        [Reactive] public ObservableCollection<CouponDetail> CouponDetails { get; set; }

        public ReactiveCommand<PositionEntity, Unit> SelectPositionCommand { get; set; }
        public ReactiveCommand<PositionEntity, Unit> SubtractCountCommand { get; set; }
        public ReactiveCommand<PositionEntity, Unit> AddCountCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }
        public IScreen HostScreen { get; }
        public string UrlPathSegment { get; } = "AddedProductToOrderViewModel";

        /// <summary>
        /// Both resolve through HostScreen only when it is an AppRouterScreen. Otherwise they are
        /// null, and every Dispatcher?.Invoke below skips its work without error.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        private AppRouter View => (HostScreen as AppRouterScreen)?.View;

        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        /// <summary>
        /// Called once, only when Apply succeeds, with the names and entities of the products that
        /// were added.
        /// </summary>
        private readonly Action<AddPositionResult> _result;
        /// <summary>
        /// Receives the exception when Apply fails, and the cancellation exception when the user
        /// cancels.
        /// </summary>
        private readonly Action<Exception> _onError;
        private readonly ICredentials _credentials;
        private IObservable<bool> ApplyCommandCanExecute;
        private IObservable<bool> AddCommandCanExecute;
        private IObservable<bool> SelectPositionCanExecute;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Not readonly because Apply reloads the order after submitting changes.
        /// </summary>
        private IOrder _order;
        #endregion

        #region Constructor

        public AddedProductToOrderViewModel(IScreen screen, ILogger logger, IOperationService operationService,
            ICredentials credentials, AddedProductAggregate aggregate)
        {
            HostScreen = screen;
            _logger = logger;
            _operationService = operationService;
            _order = aggregate.Order;
            _result = aggregate.Result;
            _credentials = credentials;
            _onError = aggregate.OnError;
            // This mutates the aggregate's own entities in place. For example, AvailableCount 5
            // and UsingCount 2 produce the description line "No more than 3 items can be added to
            // the order."
            CouponDetails =
                new ObservableCollection<CouponDetail>(aggregate.CouponDetailList.Where(x => x.PositionList.Any())
                    .Select(s =>
                    {
                        foreach (var positionEntity in s.PositionList)
                        {
                            positionEntity.ParentCoupon = s;
                            positionEntity.IsSelected = false;
                            positionEntity.SelectedCount = 0;
                        }

                        s.Description = "Promotion: " + s.MarketingCampaignName + ".\r\n"
                                        + $"No more than {s.AvailableCount - s.UsingCount} items can be added to the order.";
                        s.UpdateCanSelect();
                        return s;
                    }));
            // Flattens every coupon's positions and re-evaluates whenever any position's
            // SelectedCount changes. It yields true while at least one position has a count above
            // zero.
            ApplyCommandCanExecute = CouponDetails.ToObservableChangeSet()
                .TransformMany(x => x.PositionList)
                .AutoRefreshOnObservable(x => x.WhenAnyValue(item => item.SelectedCount))
                .ToCollection()
                .Select(x => x.Any(item => item.SelectedCount > 0));

            ApplyCommand = ReactiveCommand.CreateFromObservable(Apply, ApplyCommandCanExecute).DisposeWith(_disposables);
            SelectPositionCommand = ReactiveCommand.CreateFromObservable<PositionEntity, Unit>(SelectedPositionHandle,
                    SelectPositionCanExecute, RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            SubtractCountCommand = ReactiveCommand.CreateFromObservable<PositionEntity, Unit>(SubtractCountHandle)
                .DisposeWith(_disposables);
            AddCountCommand = ReactiveCommand.CreateFromObservable<PositionEntity, Unit>(AddCountHandle)
                .DisposeWith(_disposables);
            CancelCommand = ReactiveCommand.CreateFromObservable(CloseObservable)
                .DisposeWith(_disposables);

            // Errors from these three commands are only logged, so a failed command leaves the
            // view open.
            SelectPositionCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                .DisposeWith(_disposables);
            ApplyCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                .DisposeWith(_disposables);
            CancelCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                .DisposeWith(_disposables);
        }

        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel));
        }

        #endregion
        
        #region Handler

        private IObservable<Unit> Apply()
        {
            async Task ActionToRunAsync()
            {
                var result = new AddPositionResult()
                {
                    ProductName = new List<string>(),
                    Entities = new List<Position>(),
                };
                // A deferred query that is evaluated again at each enumeration, so it reads the
                // counts as they are when each loop runs.
                var positions = CouponDetails
                    .SelectMany(x => x.PositionList)
                    .Where(x => x.SelectedCount > 0);

                var dateTime = DateTime.Now;
                // Today's date with the time set to 23:59:30. A run at 10:15 gives the same day at
                // 23:59:30.
                DateTime pricingTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 30);

                var editSession = _operationService.CreateEditSession();
                // The pricing-time change goes into the same session as the item edits that
                // follow, so they are submitted together.
                editSession.ChangeOrderPricingTime(pricingTime, _order);
                
                try
                {
                    // Deletes every order item whose id matches any coupon position, whether or
                    // not it was selected. The order then holds only the newly chosen counts.
                    foreach (var position in CouponDetails.SelectMany(s => s.PositionList))
                    {
                        var item = _order.Find(position.Id);
                        if (item == null)
                            continue;
                        editSession.DeleteOrderItem(_order, item);
                    }

                    foreach (var item in positions.Where(x=>x.SelectedCount>0))
                    {
                        // Products the operation service cannot find are skipped and do not appear
                        // in the result.
                        var product = _operationService.GetProductById(item.Id);
                        if (product == null)
                            continue;
                        // Each product is added for the order's first guest, or for none if the
                        // order has no guests, using the product's default scale size.
                        editSession.AddOrderProductItem(item.SelectedCount, product, _order,
                            _order.Guests?.FirstOrDefault(), product?.Scale?.DefaultSize);

                        result.ProductName.Add(product.Name);
                        result.Entities.Add(new Position()
                        {
                            MarketingCampaignId = item.ParentCoupon.MarketingCampaignId,
                            SelectedCount = item.SelectedCount,
                            Name = item.Name, 
                            Sku = item.Sku
                        });
                    }

                    // UsageAmount sums the selected counts of the products added above.
                    result.UsageAmount = result.Entities.Sum(x => x.SelectedCount);

                    // Nothing is submitted if the session recorded no changes.
                    if (editSession.HasChanges)
                    {
                        _operationService.SubmitChanges(editSession, _credentials);
                    }

                    try
                    {
                        foreach (var item in positions.Where(x => x.SelectedCount > 0))
                        {
                            // The order is fetched again on each pass, and the first product item
                            // whose product id matches is the one that gets the comment.
                            _order = _operationService.TryGetOrderById(_order.Id);
                            var orderItem = _order.Items.OfType<IOrderProductItem>()
                                .FirstOrDefault(x => x.Product.Id == item.Id);

                            if (orderItem == null) continue;
                            _operationService.ChangeOrderItemComment("refill",
                                _operationService.TryGetOrderById(_order.Id), orderItem, _credentials);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
                catch (Exception ex)
                {
                    // After a failure the result callback is not called: the error is logged,
                    // passed to the error callback, and the method returns.
                    _logger.Error(ex, "[{view}] failed add positions to order {num}",nameof(Apply), _order.Number);
                    // A failure is reported through the error callback, not as a result.
                    _onError.Invoke(ex);
                    Close();
                    return;
                }

                // Reached only when the edit session and the comment loop finish without an
                // uncaught exception.
                _result.Invoke(result);
                Close();
            }

            return Observable.StartAsync(ActionToRunAsync);
        }

        private void Close()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> CloseObservable()
        {
            async Task ActionToRunAsync()
            {
                // Cancellation goes through the error callback, so the caller tells it apart by
                // its exception type.
                _onError.Invoke(new CancelOperationException($"User select cancelled operation"));
                Close();
            }

            return Observable.StartAsync(ActionToRunAsync, RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> AddCountHandle(PositionEntity positionEntity)
        {
            async Task ActionToRunAsync()
            {
                // The change runs synchronously on the view's dispatcher. If the coupon reports
                // CanAdd as false, the count is left unchanged.
                Dispatcher?.Invoke(() =>
                {
                    var parentCoupon = positionEntity.ParentCoupon;
                    if (parentCoupon.CanAdd == false) return;
                    positionEntity.SelectedCount += 1;
                    positionEntity.IsSelected = true;
                    // Refreshes the coupon's own state from the new count, so later add and select
                    // calls see the updated limits.
                    parentCoupon.UpdateCanSelect();
                });
            }

            return Observable.StartAsync(ActionToRunAsync, RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> SubtractCountHandle(PositionEntity positionEntity)
        {
            async Task ActionToRunAsync()
            {
                Dispatcher?.Invoke(() =>
                {
                    // The count never goes below zero, and the position is deselected when the
                    // count reaches zero.
                    if (positionEntity.SelectedCount == 0) return;
                    positionEntity.SelectedCount -= 1;
                    if (positionEntity.SelectedCount == 0)
                        positionEntity.IsSelected = false;
                    positionEntity.ParentCoupon.UpdateCanSelect();
                });
            }

            return Observable.StartAsync(ActionToRunAsync, RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> SelectedPositionHandle(PositionEntity positionEntity)
        {
            async Task ActionToRunAsync()
            {
                Dispatcher?.Invoke(() =>
                {
                    var parentCoupon = positionEntity.ParentCoupon;
                    // Selecting gives the position all of the coupon's remaining quantity. For
                    // example, RemainingCount 4 with 1 already selected on the coupon sets this
                    // position to 3. Nothing changes if that difference is zero or less.
                    if (!positionEntity.IsSelected)
                    {
                        var remaining = parentCoupon.RemainingCount - parentCoupon.SelectedCount;
                        if (remaining <= 0) return;
                        positionEntity.IsSelected = true;
                        positionEntity.SelectedCount = remaining;
                    }
                    else
                    {
                        // Deselecting clears the whole count, not just one unit.
                        positionEntity.IsSelected = false;
                        positionEntity.SelectedCount = 0;
                    }

                    parentCoupon.UpdateCanSelect();

                    // Logs the position as a structured object after each toggle.
                    _logger.Information("[{method}] {@e}", nameof(SelectedPositionHandle), positionEntity);
                });
            }

            return Observable.StartAsync(ActionToRunAsync, RxApp.MainThreadScheduler);
        }

        #endregion

        #region WorkWithResource

        public void Dispose()
        {
            // The collection is cleared on the view's dispatcher before the commands and
            // subscriptions are disposed.
            Dispatcher?.Invoke(() => { CouponDetails.Clear(); });
            _disposables?.Dispose();
        }

        #endregion
    }
}
