/*
 * Keeps a local, persisted mirror of coupons and marketing campaigns, and sends coupon creations,
 * usages and refunds to a remote coupon service, queueing failed calls for retry. Four DynamicData
 * source caches feed bound read-only collections and change handlers, and three of those handlers
 * write each add, update or remove to the matching storage collection. Data arrives from
 * message-bus events, from full reloads from the service, and from the results of the public
 * create, use and refund calls. Failed calls are stored through _db.Enqueue and held in an
 * in-memory queue. After Start loads stored state, that queue is drained one item every ten
 * seconds; Dispose cancels pending reloads and ends every subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Orders;
using Polly;
using Serilog;
using Serilog.Events;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using LogLevel = Serilog.Events.LogEventLevel;
using IOperationService = Resto.Front.Api.IOperationService;

namespace Plugin.App.Services
{
    /// <summary>
    /// The public create, update, refund and lookup methods block on the service call with
    /// GetAwaiter().GetResult(), so callers wait for the remote round trip. SendNewCoupon and the
    /// retry loop run asynchronously.
    /// </summary>
    public class SyncService : ISyncService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IClientCouponService _couponService;
        private readonly IStorageService _db;
        private readonly IOperationService _operationService;
        private readonly IMessageBusHandler _busHandler;
        private readonly IExternalDataService _externalDataService;
        /// <summary>
        /// Read once from the configuration service in the constructor. Its IsDebug flag is passed
        /// to every log write, and its TerminalId is stamped on each request.
        /// </summary>
        private PluginConfiguration _pluginConfiguration;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Master coupon cache keyed by coupon Id. Every successful service response is merged
        /// here, so the local copy follows the latest server state.
        /// </summary>
        private readonly ISourceCache<Coupon, Guid> _couponsSourceCache = new SourceCache<Coupon, Guid>(x => x.Id);
        private readonly ISourceCache<MarketingCampaign, Guid> _marketingCampaignSourceCache = new SourceCache<MarketingCampaign, Guid>(x => x.Id);
        /// <summary>
        /// Coupons currently applied to an order. They are only bound and logged, never persisted.
        /// </summary>
        private readonly ISourceCache<Coupon, Guid> _usingCouponsSourceCache = new SourceCache<Coupon, Guid>(x => x.Id);
        /// <summary>
        /// Keyed by OrderId, so each order has at most one pending creation. A second AddNewCoupon
        /// for the same order replaces the first.
        /// </summary>
        private readonly ISourceCache<CouponCreate, Guid> _newCouponsSourceCache = new SourceCache<CouponCreate, Guid>(x => x.OrderId);
        private readonly ReadOnlyObservableCollection<Coupon> _coupons;
        private readonly ReadOnlyObservableCollection<MarketingCampaign> _marketingCampaigns;
        private readonly ReadOnlyObservableCollection<Coupon> _usingCoupons;
        private readonly ReadOnlyObservableCollection<CouponCreate> _newCoupons;
        /// <summary>
        /// Concurrent because callers enqueue failed requests while the interval timer dequeues on
        /// another thread.
        /// </summary>
        private ConcurrentQueue<QueueItem> _errorQueue = new ConcurrentQueue<QueueItem>();

        public ReadOnlyObservableCollection<Coupon> Coupons => _coupons;
        public ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns => _marketingCampaigns;
        public ReadOnlyObservableCollection<Coupon> UsingCoupons => _usingCoupons;
        public ReadOnlyObservableCollection<CouponCreate> NewCoupons => _newCoupons;

        public SyncService(ILogger logger,
            RemoteConfigurationService<PluginConfiguration> configurationService,
            IClientCouponService couponService,
            IStorageService db,
            IMessageBusHandler busHandler,
            IOperationService operationService,
            IExternalDataService externalDataService)
        {
            _logger = logger;
            _pluginConfiguration = configurationService.Get();
            _couponService = couponService;
            _busHandler = busHandler;
            _db = db;
            _operationService = operationService;
            _externalDataService = externalDataService;

            // Coupons with status None stay in the source cache but pass neither into Coupons nor
            // into storage. If a stored coupon changes to None, the filter emits a Remove, and
            // CouponCollectionHandle then deletes it from _db.Coupons.
            _couponsSourceCache
                .Connect()
                .Filter(x => x.Status != CouponStatus.None)
                .Bind(out _coupons)
                .DisposeMany()
                .Subscribe(CouponCollectionHandle)
                .DisposeWith(_disposables);

            // MarketingCampaigns is exposed in ascending CreateAt order. Persistence in
            // MarketingCampaignCollectionHandle does not depend on this order.
            _marketingCampaignSourceCache
                .Connect()
                .SortBy(x => x.CreateAt, SortDirection.Ascending)
                .Bind(out _marketingCampaigns)
                .DisposeMany()
                .Subscribe(MarketingCampaignCollectionHandle)
                .DisposeWith(_disposables);

            _usingCouponsSourceCache
                .Connect()
                .Bind(out _usingCoupons)
                .DisposeMany()
                .Subscribe(UsingCouponsHandle)
                .DisposeWith(_disposables);

            // Pending creations are persisted as they change, so Restart could rebuild the coupon
            // state even if a creation has not been sent yet.
            _newCouponsSourceCache.Connect()
                .Bind(out _newCoupons)
                .DisposeMany()
                .Subscribe(NewCouponHandle)
                .DisposeWith(_disposables);
            
            // Bus subscriptions start in the constructor, before Start, so events that arrive
            // early already update the caches and storage.
            Init();
        }

        private void Init()
        {
            _busHandler
                .CouponHandle
                .Subscribe(CouponHandler)
                .DisposeWith(_disposables);

            _busHandler
                .MarketingCampaignHandle
                .Subscribe(MarketingCampaignHandler)
                .DisposeWith(_disposables);
            
            // Timer with a single due time fires once, ten minutes after construction, and repeats
            // the full reload that Start also triggers.
            Observable
                .Timer(10.Minutes())
                .Subscribe(_ => Observable.StartAsync(async () => await UpdateCouponsFromService(_cancellationTokenSource.Token)))
                .DisposeWith(_disposables);
        }

        //Подающий сервис присылает события - о купоне
        private void CouponHandler(MessageEvent<Coupon> @event)
        {
            // Create and Update both go through AddOrUpdate, Delete removes by the event's coupon
            // Id, and any other event value is ignored.
            switch (@event.Event)
            {
                case SyncEvent.Create:
                case SyncEvent.Update:
                    _couponsSourceCache.AddOrUpdate(@event.Data);
                    break;
                case SyncEvent.Delete:
                    _couponsSourceCache.Remove(@event.Data.Id);
                    break;
            }
        }

        private void MarketingCampaignHandler(MessageEvent<MarketingCampaign> @event)
        {
            // Same mapping as CouponHandler. An event value that is neither Create, Update nor
            // Delete changes nothing.
            if (@event.Event is SyncEvent.Create or SyncEvent.Update)
            {
                _marketingCampaignSourceCache.AddOrUpdate(@event.Data);
            }

            if (@event.Event == SyncEvent.Delete)
            {
                _marketingCampaignSourceCache.Remove(@event.Data.Id);
            }
        }

        /// <summary>
        /// Only logs each change with its reason and coupon number. The using-coupons set is never
        /// written to storage.
        /// </summary>
        private void UsingCouponsHandle(IChangeSet<Coupon, Guid> changes)
        {
            foreach (var change in changes)
            {
                _logger.Write(LogLevel.Information, _pluginConfiguration.IsDebug, "[{class}.{method}.{event}]: {coupon}",
                    nameof(SyncService), nameof(UsingCouponsHandle), change.Reason, change.Current.Number);
            }
        }
        
        /// <summary>
        /// Mirrors the filtered coupon stream into storage: Add and Update upsert the current
        /// coupon, Remove deletes by key, and other reasons such as Refresh are skipped.
        /// </summary>
        private void CouponCollectionHandle(IChangeSet<Coupon, Guid> changes)
        {
            foreach (var change in changes)
            {
                switch (change.Reason)
                {
                    case ChangeReason.Add:
                    case ChangeReason.Update:
                        _db.Coupons.Upsert(change.Current);
                        break;
                    case ChangeReason.Remove:
                        _db.Coupons.Delete(change.Key);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Same storage mirroring as for coupons, applied to _db.Campaigns without a status filter.
        /// </summary>
        private void MarketingCampaignCollectionHandle(IChangeSet<MarketingCampaign, Guid> changes)
        {
            foreach (var change in changes)
            {
                switch (change.Reason)
                {
                    case ChangeReason.Add:
                    case ChangeReason.Update:
                        _db.Campaigns.Upsert(change.Current);
                        break;
                    case ChangeReason.Remove:
                        _db.Campaigns.Delete(change.Key);
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps _db.CouponCreates in step with the pending creation cache. Removing an order key
        /// in SendNewCouponAsync deletes its stored record here.
        /// </summary>
        private void NewCouponHandle(IChangeSet<CouponCreate, Guid> changes)
        {
            foreach (var change in changes)
            {
                switch (change.Reason)
                {
                    case ChangeReason.Add:
                    case ChangeReason.Update:
                        _db.CouponCreates.Upsert(change.Current);
                        break;
                    case ChangeReason.Remove:
                        _db.CouponCreates.Delete(change.Key);
                        break;
                }
            }
        }

        /// <summary>
        /// Each tick handles at most one queued item, so with a 10-second period a backlog of 30
        /// items takes about five minutes to work through.
        /// </summary>
        private void ErrorQueueCollectionHandle(TimeSpan period)
        {
            Observable
                .Interval(period)
                .Subscribe(SendErrorEvent,
                    ex => _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex,
                        "[{service}.{method}] Send error event stream failed",
                        nameof(SyncService), nameof(ErrorQueueCollectionHandle)))
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Runs the async send per tick without waiting. Exceptions that escape
        /// SendErrorEventAsync, including the ArgumentOutOfRangeException for an unknown type, are
        /// logged here and the interval keeps running.
        /// </summary>
        private void SendErrorEvent(long l)
        {
            Observable
                .FromAsync(() => SendErrorEventAsync(l))
                .Subscribe(
                    _ => { },
                    ex => _logger.WithoutSentry().Error(ex, ex.Message));
        }

        private async Task SendErrorEventAsync(long l)
        {
            // An empty queue makes the tick a no-op.
            if (!_errorQueue.TryDequeue(out var @event))
                return;

            try
            {
                // The stored item is deleted before the call. On failure, a fresh stored item is
                // created through _db.Enqueue below, instead of the old one being kept.
                _db.Queue.Delete(@event.Id);
                Coupon coupon;

                switch (@event.Type)
                {
                    case QueueType.Create:
                        coupon = await _couponService.SendCoupon(@event.GetPayload<CreateCouponRequest>());
                        break;
                    case QueueType.Update:
                        coupon = await _couponService.UseCoupon(@event.CouponId,
                            @event.GetPayload<IReadOnlyList<UpdateCouponRequest>>());
                        break;
                    case QueueType.Refund:
                        coupon = await _couponService.RefundCoupon(@event.CouponId,
                            @event.GetPayload<IReadOnlyList<RefundCouponRequest>>());
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // A null result from the service is treated as nothing to merge and is not
                // retried.
                if (coupon == null)
                    return;

                _couponsSourceCache.AddOrUpdate(coupon);
            }
            catch (Exception ex)
            {
                _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex,
                    "[{method}] Send error event {@event} failed", nameof(SendErrorEvent), @event);

                // Create and Refund are always requeued after a failure, while Update is requeued
                // only under the conditions noted below. Each requeue gets the QueueItem returned
                // by _db.Enqueue, so the retry goes to the back of the queue.
                switch (@event.Type)
                {
                    case QueueType.Create:
                        _errorQueue.Enqueue(_db.Enqueue(@event.GetPayload<CreateCouponRequest>(), @event.CouponId,
                            QueueType.Create));
                        break;
                    case QueueType.Update:
                        var requests = @event.GetPayload<IReadOnlyList<UpdateCouponRequest>>();
                        // An Update is retried only while the coupon is cached, its status is
                        // Issued or PartiallyRedeemed, and it was created less than a day ago. For
                        // example, a coupon created 25 hours ago loses its pending usage on the
                        // next failure.
                        var lookup = _couponsSourceCache.Lookup(@event.CouponId);
                        if (lookup.HasValue)
                        {
                            var s = lookup.Value.Status;
                            if ((CouponStatus.Issued == s ||
                                 CouponStatus.PartiallyRedeemed == s) &&
                                DateTimeOffset.UtcNow - lookup.Value.CreateAt < TimeSpan.FromDays(1))
                            {
                                _errorQueue.Enqueue(_db.Enqueue(requests, @event.CouponId, QueueType.Update));
                                break;
                            }
                        }

                        break;
                    case QueueType.Refund:
                        _errorQueue.Enqueue(_db.Enqueue(@event.GetPayload<IReadOnlyList<RefundCouponRequest>>(), @event.CouponId,
                            QueueType.Refund));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Registers the coupon to create for an order. It is sent later by SendNewCoupon with the
        /// same order.
        /// </summary>
        public void AddNewCoupon(CouponCreate coupon)
        {
            _logger.Write(LogLevel.Information, _pluginConfiguration.IsDebug,
                "[{class}.{method}] adding new coupon {@coupon}",
                nameof(SyncService), nameof(AddNewCoupon), coupon);

            _newCouponsSourceCache.AddOrUpdate(coupon);
        }

        public void SendNewCoupon(IOrder order)
        {
            // Runs the send in the background and returns right away. Any failure that escapes the
            // async method is only logged with the order number and Id.
            Observable
                .FromAsync(() => SendNewCouponAsync(order))
                .Subscribe(
                    _ => { },
                    ex => _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex,
                        "[{class}.{method}] Failed to send coupon from order [{number}/{orderId}]",
                        nameof(SyncService), nameof(SendNewCoupon), order.Number, order.Id));
        }

        private async Task SendNewCouponAsync(IOrder order)
        {
            Coupon coupon = null;
            // Reads the bound NewCoupons collection rather than the source cache. An order with no
            // pending creation does nothing.
            var couponCreate = NewCoupons.FirstOrDefault(x => x.OrderId == order.Id);
            if (couponCreate == null)
                return;

            try
            {
                // The key is removed before the call, so a second SendNewCoupon for the same order
                // finds nothing. If the call fails, the request survives only in the error queue.
                _newCouponsSourceCache.RemoveKey(order.Id);
                coupon = await _couponService.SendCoupon(couponCreate.CouponRequest);
                _couponsSourceCache.AddOrUpdate(coupon);
            }
            catch (Exception ex)
            {
                _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex,
                    "[{class}.{method}] Send new coupon {@coupon}, is failed",
                    nameof(SyncService), nameof(SendNewCoupon), couponCreate.CouponRequest);

                // If SendCoupon threw, coupon is still null, so the item is queued with Guid.Empty
                // as its coupon Id.
                _errorQueue.Enqueue(_db.Enqueue(couponCreate.CouponRequest, coupon?.Id ?? Guid.Empty,
                    QueueType.Create));
            }
        }

        public Coupon GetCoupon(string couponNumber)
        {
            try
            {
                // Matches case-insensitively by lowercasing both numbers, and searches only
                // coupons whose status is not None. Any other coupon falls through to the service
                // call.
                var resultCoupon = Coupons.FirstOrDefault(x => x.Number.ToLower().Equals(couponNumber.ToLower()));
                if (resultCoupon == null)
                    resultCoupon = _couponService.GetCoupon(couponNumber, _cancellationTokenSource.Token)
                        .GetAwaiter()
                        .GetResult() ?? throw new Exception("Unable to verify coupon due to a service error. Please try again.");

                return resultCoupon;
            }
            catch (Exception ex)
            {
                _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex,
                    "[{class}.{method}] GetCoupon failed",
                    nameof(SyncService), nameof(GetCoupon));

                return null;
            }
        }

        /// <summary>
        /// Builds one request from every cached campaign whose Id is in marketingCampaignId. Ids
        /// with no cached campaign are ignored.
        /// </summary>
        public string CreateCoupon(IOrder order, Guid[] marketingCampaignId)
        {
            Coupon coupon = null;
            var marketingCampaigns = _marketingCampaignSourceCache.Items
                .Where(x => Enumerable.Contains(marketingCampaignId, x.Id))
                .ToImmutableList();

            // Returns null when none of the given Ids match a cached campaign, so no request is
            // built or sent.
            if (!marketingCampaigns.Any())
                return null;


            // The coupon number is already in the request built here. This lets the method return
            // a usable number even when the service call fails.
            var request = CouponHelper.CreateCoupon(order, marketingCampaigns, _pluginConfiguration.TerminalId);

            try
            {
                _logger.Write(LogLevel.Debug, _pluginConfiguration.IsDebug,
                    "[{method}] Generate new coupon {@coupon} for marketing campaign {@m}",
                    nameof(CreateCoupon), request, marketingCampaigns.Select(s => s.Name).ToArray());

                coupon = _couponService.SendCoupon(request).GetAwaiter().GetResult();

                _couponsSourceCache.AddOrUpdate(coupon);
                return coupon.Number;
            }
            catch (Exception ex)
            {
                _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex, ex.Message, Array.Empty<object>());
                // Queued with Guid.Empty as the coupon Id, because coupon is still null when
                // SendCoupon throws.
                _errorQueue.Enqueue(_db.Enqueue(request, coupon?.Id ?? default, QueueType.Create));
                // The caller gets the locally generated number, and the queued Create later
                // registers it with the service.
                return request.Number;
            }
        }

        public void UpdateCoupon(Guid couponId, IOrder order, IReadOnlyList<Position> positions)
        {
            // One usage request per position, each carrying that position's campaign Id and
            // selected count, the order number and this terminal's Id.
            var requests = positions
                .Select(position => new UpdateCouponRequest()
                {
                    MarketingCampaignId = position.MarketingCampaignId,
                    UsageCount = position.SelectedCount,
                    UsageOrderNumber = order.Number.ToString(),
                    UsageTerminalId = _pluginConfiguration.TerminalId,
                })
                .ToImmutableList();

            try
            {
                _logger.Write(LogLevel.Debug, _pluginConfiguration.IsDebug, "[{method}] Send update coupon {@coupon}",
                    nameof(CreateCoupon), requests);

                var coupon = _couponService.UseCoupon(couponId, requests).GetAwaiter().GetResult();
                // The order data is written once the service accepts the usage, or below when the
                // usage is queued, so a later refund of this order finds the usage to reverse.
                _externalDataService.SetOrderExternalData("UpdateCouponExtData", requests.ToJson(), order);
                _couponsSourceCache.AddOrUpdate(coupon);
            }
            catch (Plugin.App.Exceptions.EntityNotFoundException e)
            {
                _logger.Write(LogLevel.Warning, _pluginConfiguration.IsDebug, e,
                    "[{class}.{method}] update coupon is failed: {exMessage}",
                    nameof(SyncService), nameof(UpdateCoupon),
                    e.Message);
            }
            catch (Exception ex)
            {
                _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex,
                    "[{class}.{method}] update coupon is failed: {exMessage}",
                    nameof(SyncService), nameof(UpdateCoupon),
                    ex.Message);

                // On other failures the usage is applied to the cached coupon through Usage, so
                // local state already shows the redemption while the request waits in the queue.
                var optionalCoupon = _couponsSourceCache.Lookup(couponId);
                if (optionalCoupon.HasValue)
                {
                    foreach (var position in positions)
                    {
                        optionalCoupon.Value.Usage(new UpdateCouponRequest()
                        {
                            MarketingCampaignId = position.MarketingCampaignId,
                            UsageCount = position.SelectedCount,
                            UsageTerminalId = _pluginConfiguration.TerminalId,
                            UsageOrderNumber = order.Number.ToString(),
                        });
                    }

                    _couponsSourceCache.AddOrUpdate(optionalCoupon.Value);
                }

                // Queued as an Update. When a retry fails, SendErrorEventAsync requeues it only
                // under the status and age limits noted there.
                _errorQueue.Enqueue(_db.Enqueue(requests, couponId, QueueType.Update));
                _externalDataService.SetOrderExternalData("UpdateCouponExtData", requests.ToJson(), order);
            }
        }

        public void RefundCoupon(Coupon coupon, IOrder order)
        {
            // Rebuilds refund requests from the usage that UpdateCoupon saved on the order. Each
            // refund copies the campaign Id and usage count and takes the current order number and
            // terminal.
            var requests = _externalDataService.TryGetOrderExternalData("UpdateCouponExtData", order)
                .GetObjectFromJson<ImmutableList<UpdateCouponRequest>>()
                .Select(s => new RefundCouponRequest()
                {
                    MarketingCampaignId = s.MarketingCampaignId,
                    UsageOrderNumber = order.Number.ToString(),
                    UsageTerminalId = _pluginConfiguration.TerminalId,
                    UsageCount = s.UsageCount
                })
                .ToImmutableList();

            try
            {
                _logger.Write(LogLevel.Debug, _pluginConfiguration.IsDebug, "[{method}] Send update coupon {@coupon}",
                    nameof(CreateCoupon), requests);

                // coupon.Id is used for the call. On success the returned coupon replaces the
                // cached one.
                var updateCoupon = _couponService.RefundCoupon(coupon.Id, requests).GetAwaiter().GetResult();

                _couponsSourceCache.AddOrUpdate(updateCoupon);
            }
            catch (Plugin.App.Exceptions.EntityNotFoundException e)
            {
                _logger.Write(LogLevel.Warning, _pluginConfiguration.IsDebug, e,
                    "[{class}.{method}] refund coupon is failed: {exMessage}",
                    nameof(SyncService), nameof(UpdateCoupon), e.Message);
            }
            catch (Exception ex)
            {
                _logger.Write(LogLevel.Error, _pluginConfiguration.IsDebug, ex,
                    "[{class}.{method}] refund coupon is failed: {exMessage}",
                    nameof(SyncService), nameof(UpdateCoupon),
                    ex.Message);

                // Refunds are queued without conditions and are always requeued on each failed
                // retry.
                _errorQueue.Enqueue(_db.Enqueue(requests, coupon.Id, QueueType.Refund));
            }
        }

        private void Restart()
        {
            // Loading stored coupons and campaigns into the caches makes the change handlers
            // upsert them back into storage.
            var coupons = _db.Coupons.FindAll();
            _couponsSourceCache.AddOrUpdate(coupons);

            var marketingCampaignAll = _db.Campaigns.FindAll();
            _marketingCampaignSourceCache.AddOrUpdate(marketingCampaignAll);

            // Stored queue items are replayed oldest first by CreatedAt, so retries keep their
            // original order.
            var queueItems = _db.Queue.FindAll()
                .OrderBy(x => x.CreatedAt);

            foreach (var queueItem in queueItems)
                _errorQueue.Enqueue(queueItem);

            // The drain interval starts only here, so nothing queued before Start is sent until
            // Start runs.
            ErrorQueueCollectionHandle(10.Seconds());
        }

        public void Start()
        {
            // Stored state is loaded before the remote reload starts, so the caches hold data
            // while the service is still unreachable.
            Restart();
            try
            {
                // The reload is started without being awaited, so Start returns at once. The catch
                // below covers only errors raised while starting it.
                Observable
                    .StartAsync(async () => await UpdateCouponsFromService(_cancellationTokenSource.Token));

                _logger.Write(LogLevel.Information, _pluginConfiguration.IsDebug, "[{method}] Sync coupon started",
                    nameof(Start));
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private async Task UpdateCouponsFromService(CancellationToken cancellationToken = default)
        {
            // Retries every 30 seconds without limit until one full pass succeeds or the token is
            // cancelled. A campaign fetch failure reruns the coupon fetch too.
            await Policy
                .Handle<Exception>()
                .WaitAndRetryForeverAsync(_ => 30.Seconds(),
                    (ex, count, t) => _logger.Write(LogLevel.Warning, _pluginConfiguration.IsDebug, ex,
                        "[{r}][{method}] start plugin failed - {ex}", count, nameof(Start), ex.Message))
                .ExecuteAsync(async () =>
                {
                    var coupons = await _couponService.GetCoupons(cancellationToken);
                    
                    // An empty result keeps the current coupons. A non-empty one replaces them
                    // all: Clear emits removals that delete each stored coupon, DeleteAll removes
                    // any stored rows the cache did not hold, and AddOrUpdate stores the new set.
                    if (coupons.Any())
                    {
                        _couponsSourceCache.Clear();
                        _db.Coupons.DeleteAll();
                        _couponsSourceCache.AddOrUpdate(coupons);
                    }

                    // Campaigns follow the same rule. An empty list keeps the current set, and a
                    // non-empty one replaces it in both the cache and storage.
                    var marketingCampaigns = await _couponService.GetMarketingCampaigns(cancellationToken);
                    if (marketingCampaigns.Any())
                    {
                        _marketingCampaignSourceCache.Clear();
                        _db.Campaigns.DeleteAll();
                        _marketingCampaignSourceCache.AddOrUpdate(marketingCampaigns);
                    }
                });
        }

        public void UsingCoupon(Coupon coupon, IOrder order)
        {
            // The order argument is not used. The set holds each coupon once by Id, whatever order
            // it was applied to.
            _usingCouponsSourceCache.AddOrUpdate(coupon);
        }

        public void UnUsingCoupon(Coupon coupon, IOrder order)
        {
            // Removes by the coupon's Id through the cache's key selector.
            _usingCouponsSourceCache.Remove(coupon);
        }

        public void Dispose()
        {
            // Cancelling first stops a reload that is waiting or retrying. Disposing the
            // subscriptions then ends the bus handlers, the cache pipelines and the drain
            // interval.
            _cancellationTokenSource?.Cancel();
            _disposables.Dispose();
        }
    }
}
