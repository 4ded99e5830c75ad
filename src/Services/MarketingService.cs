/*
 * Handles coupons for orders. A scan with the coupon prefix is checked for status and for use on
 * another order. Positions from the coupon's active marketing campaigns are shown for the user to
 * pick, and the choice is saved as order external data. NormalizeOrder and UsageCoupon later read
 * that saved "CouponExtData" choice, so ProcessScannerResult must run first. The order is then
 * edited to match the choice, coupon usage is reported, and new coupons are issued when an order
 * meets campaign triggers. The sync service's campaign and coupon lists, a sku-to-position cache
 * and a configuration snapshot replaced from a throttled change stream are shared across all
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml.Linq;
using DynamicData;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using CouponStatus = Plugin.App.Enums.CouponStatus;
using EntityNotFoundException = Plugin.App.Exceptions.EntityNotFoundException;

namespace Plugin.App.Services
{
    /// <summary>
    /// The configuration subscription made in the constructor lives in _disposables, so instances
    /// must be disposed to stop receiving configuration changes.
    /// </summary>
    public class MarketingService : IMarketingService, IDisposable
    {
        /// <summary>
        /// Scans must begin with this exact, case-sensitive prefix, which is cut off before lookup:
        /// "cpn::AB12" is looked up as coupon "AB12".
        /// </summary>
        private const string commandPrefix = "cpn::";

        private readonly ILogger _logger;
        private readonly ISyncService _syncService;
        private readonly IAssortmentService _assortmentService;
        private readonly IAppCache _appCache;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IExternalDataService _externalDataService;
        private readonly IViewService _viewService;

        /// <summary>
        /// Not readonly because the change subscription replaces it; each method reads whichever
        /// snapshot is current at that moment, so one call may see old and new values across its
        /// steps.
        /// </summary>
        private PluginConfiguration _configuration;
        /// <summary>
        /// Holds the configuration subscription; Dispose releases it.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public MarketingService(ILogger logger, ISyncService syncService, IAssortmentService assortmentService,
            IAppCache appCache, IOperationService operationService,
            ICredentials credentials, IExternalDataService externalDataService, IViewService viewService,
            RemoteConfigurationService<PluginConfiguration> configurationService)
        {
            _logger = logger;
            _syncService = syncService;
            _assortmentService = assortmentService;
            _appCache = appCache;
            _operationService = operationService;
            _credentials = credentials;
            _externalDataService = externalDataService;
            _viewService = viewService;
            // Takes an initial snapshot so _configuration is usable before any change event
            // arrives.
            _configuration = configurationService.Get();
            // Throttle applies a change only after one second without further changes, so a burst
            // of updates collapses into the last one.
            configurationService.Changed
                .Throttle(1.Seconds())
                .Subscribe(conf => { _configuration = conf; })
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Resolves a sku to a position through the assortment service and caches it under "mc_"
        /// plus the sku. A found product stays cached for 30 minutes; a missing product or a lookup
        /// error caches null for only 100 ms. For example, an unknown sku "X9" is retried on a call
        /// made a moment later instead of staying null for half an hour.
        /// </summary>
        private PositionEntity GetPositionEntity(string sku)
        {
            return _appCache.GetOrAdd("mc_" + sku, (entry) =>
            {
                try
                {
                    var product = _assortmentService.GetProductByNumber(sku);
                    if (product == null)
                    {
                        _logger.Write(Serilog.Events.LogEventLevel.Debug, _configuration.IsDebug,
                            "[{method}] Redeem position {item} not found in a restaurant"
                            , nameof(GetPositionList), sku);
                        // The short expiry keeps a missing product from being remembered, so a
                        // product added to the assortment is picked up on the next call.
                        entry.AbsoluteExpiration = DateTime.Now.AddMilliseconds(100);
                        return null;
                    }

                    // Name or id changes in the assortment can take up to 30 minutes to show in
                    // positions built from this cache.
                    entry.AbsoluteExpiration = DateTime.Now.AddMinutes(30);
                    return new PositionEntity()
                    {
                        Id = product.Id,
                        Sku = sku,
                        Name = product.Name,
                        IsSelected = false
                    };
                }
                catch (Exception e)
                {
                    _logger.Write(Serilog.Events.LogEventLevel.Warning, _configuration.IsDebug
                        , "[{method}] Find position [{sku}] is failed"
                        , nameof(GetPositionList), sku);

                    entry.AbsoluteExpiration = DateTime.Now.AddMilliseconds(100);
                    return null;
                }
            });
        }

        /// <summary>
        /// Builds the redeem choice for one campaign of a coupon: the matching active marketing
        /// campaign, the coupon's available and used counts, and every redeem sku that resolves to
        /// a product. Any failure, including an inactive or unknown campaign, is logged and gives
        /// null, which ProcessScannerResult filters out.
        /// </summary>
        public CouponDetail GetPositionList(CouponCampaign campaign)
        {
            try
            {
                // The thrown exception is caught by this method's own handler, so callers see null
                // instead of the exception.
                var mc = _syncService.MarketingCampaigns
                             .FirstOrDefault(x => x.Id == campaign.MarketingCampaignId && x.IsActive)
                         ?? throw new EntityNotFoundException(campaign.MarketingCampaignId,
                             typeof(MarketingCampaign));

                var detail = new CouponDetail()
                {
                    MarketingCampaignId = mc.Id,
                    MarketingCampaignName = mc.Name,
                    AvailableCount = campaign.AvailableUsages,
                    UsingCount = campaign.UsageCount
                };
                var positions = new List<PositionEntity>();
                // Skus that cannot be resolved are dropped silently here; only the debug log shows
                // which ones were found.
                foreach (var sku in mc.RedeemPosition)
                {
                    var positionEntity = GetPositionEntity(sku);
                    if (positionEntity != null)
                    {
                        positions.Add(positionEntity);
                    }
                }

                _logger.Write(Serilog.Events.LogEventLevel.Debug, _configuration.IsDebug
                    , "[{method}] Find redeem position for MC [{actionId}:{actionName}]:{@item}"
                    , nameof(GetPositionList), mc.Id, mc.Name, positions.Select(s => new { id = s.Id, sku = s.Name })
                        .ToList());

                detail.PositionList.AddRange(positions);
                return detail;
            }
            catch (Exception e)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Warning, _configuration.IsDebug, e
                    , "[{class}.{method}] get redeem position is failed"
                    , nameof(MarketingService), nameof(GetPositionList));
                return null;
            }
        }

        /// <summary>
        /// Reports coupon usage for an order from its stored "CouponExtData". It returns false when
        /// nothing is stored or when any step throws, including the status checks in GetCoupon. It
        /// returns true otherwise, even if no update was sent.
        /// </summary>
        public bool UsageCoupon(IOrder order)
        {
            try
            {
                var data = _externalDataService.TryGetOrderExternalData("CouponExtData", order);
                if (string.IsNullOrWhiteSpace(data))
                {
                    return false;
                }

                // The stored JSON is the AddPositionResult written by SetExternalDataToOrder,
                // which carries the coupon number and the selected entities.
                var add = data.GetObjectFromJson<AddPositionResult>();
                var coupon = GetCoupon(add.CouponNumber) ??
                             throw new EntityNotFoundException(add.CouponNumber, typeof(Coupon));

                _logger.Write(Serilog.Events.LogEventLevel.Debug, _configuration.IsDebug,
                    "[{method}] marked update coupon {@coupon}", nameof(UsageCoupon), coupon);

                // Collects the redeem skus of every active campaign linked to the coupon; a coupon
                // whose campaigns are all inactive or unknown ends in the exception below.
                var skuList = _syncService.MarketingCampaigns
                    .Where(x => coupon.Campaigns.Select(s => s.MarketingCampaignId).Contains(x.Id) && x.IsActive)
                    .SelectMany(s => s.RedeemPosition)
                    .ToList();
                if (!skuList.Any())
                {
                    throw new EntityNotFoundException(coupon.Campaigns, typeof(MarketingCampaign));
                }

                //пытемся пробить купон только в доступных позициях
                var productList = order.GetPositionList().Select(s => s.Key).ToList();
                // The update is sent only when at least one order key is a redeem sku. For
                // example, redeem skus {A, B} with order keys {C} send nothing but still return
                // true.
                if (productList.Any(skuList.Contains))
                {
                    _syncService.UpdateCoupon(coupon.Id, order, add.Entities);
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Error, _configuration.IsDebug, e
                    , "[{method}] marketing usage coupon is failed: {ex}", nameof(UsageCoupon), e.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a refund for the coupon through the sync service. A coupon that is unknown or in
        /// New, Expired or Redeemed status throws before the refund and is only logged, so the
        /// caller cannot tell that the refund did not happen.
        /// </summary>
        public void RefundCoupon(string couponNumber, IOrder order)
        {
            try
            {
                var coupon = GetCoupon(couponNumber) ?? throw new EntityNotFoundException(couponNumber, typeof(Coupon));

                _logger.Write(Serilog.Events.LogEventLevel.Information, _configuration.IsDebug,
                    "[{class}.{method}] marked update coupon {@coupon}",
                    nameof(MarketingService), nameof(UsageCoupon), coupon);

                _syncService.RefundCoupon(coupon, order);
            }
            catch (Exception e)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Error, _configuration.IsDebug, e
                    , "[{class}.{method}] refund coupon is failed"
                    , nameof(MarketingService), nameof(RefundCoupon));
            }
        }

        /// <summary>
        /// Returns null for an unknown number and throws EntityException with a user-facing message
        /// for New, Expired and Redeemed coupons. Any other status is returned as usable, so
        /// callers decide whether null becomes EntityNotFoundException.
        /// </summary>
        private Coupon GetCoupon(string couponNumber)
        {
            var coupon = _syncService.GetCoupon(couponNumber);
            if (coupon == null)
            {
                return null;
            }

            switch (coupon.Status)
            {
                case CouponStatus.New:
                    throw new App.Exceptions.EntityException($"The Coupon {coupon.Number} is not active.");
                case CouponStatus.Expired:
                    throw new App.Exceptions.EntityException($"This coupon has expired.");
                case CouponStatus.Redeemed:
                    throw new App.Exceptions.EntityException($"This coupon has already been fully redeemed.");
                default:
                    return coupon;
            }
        }


        /// <summary>
        /// Handles one barcode scan. The scan must carry the prefix, name a usable coupon that no
        /// other order is using and lead to at least one available redeem position. The user then
        /// picks positions in a window. It returns true only when at least one position was picked
        /// and saved. Errors become error windows: not-found gets a sync hint, a cancel is only
        /// logged, and other messages are shown as they are.
        /// </summary>
        public bool ProcessScannerResult(string scanValue, IOrder order, IOperationService os = null)
        {
            try
            {
                // The operation service argument is optional; without it the injected one is used
                // for the window and the order edits.
                os ??= _operationService;
                _logger.Information("[{method}] barcode scan: {scan}", nameof(ProcessScannerResult), scanValue);

                // An empty scan returns false without showing any window.
                if (string.IsNullOrWhiteSpace(scanValue))
                {
                    return false;
                }

                if (!scanValue.StartsWith(commandPrefix))
                {
                    _viewService.ShowErrorWindow("This scan result is not a valid coupon.");
                    return false;
                }

                scanValue = scanValue.Substring(commandPrefix.Length);

                var coupon = GetCoupon(scanValue) ??
                             throw new EntityNotFoundException(scanValue, typeof(Coupon));

                // Compares coupon numbers ignoring case against coupons already attached to
                // orders, so "ab12" and "AB12" count as the same coupon.
                var usingCoupon = _syncService.UsingCoupons
                    .FirstOrDefault(x => string.Equals(x.Number, coupon.Number,
                        StringComparison.CurrentCultureIgnoreCase));
                if (usingCoupon != null)
                {
                    // This EntityException reaches the general handler, which shows its message to
                    // the user.
                    throw new App.Exceptions.EntityException(
                        $"Coupon [{coupon.Number}] is already used by another order.");
                }

                _logger.Information("[{method}] [{orderNum}:{orderId}] find coupon {@coupon}",
                    nameof(ProcessScannerResult), order.Number, order.Id, coupon);

                //берем все кампании, привязанные к купону - и маркетинги в них
                // A campaign that is inactive or not synced yet gives null and is left out.
                var redeemList = coupon.Campaigns
                    .Select(GetPositionList)
                    .Where(x => x != null)
                    .ToList();

                // Runs when no campaign yields any position. The listed skus are then every redeem
                // sku of the coupon's active campaigns. For example, redeem skus A and B with
                // neither in the assortment give "A;B" in the message.
                if (!redeemList.SelectMany(x => x.PositionList).Any())
                {
                    var notFindSku = _syncService.MarketingCampaigns
                        .Where(x => coupon.Campaigns.Select(s => s.MarketingCampaignId).ToList().Contains(x.Id) &&
                                    x.IsActive)
                        .SelectMany(x => x.RedeemPosition)
                        .Where(x => !redeemList.SelectMany(s => s.PositionList).Select(a => a.Sku).Contains(x));
                    _viewService.ShowErrorWindow("Dishes with SKU `" + string.Join(";", notFindSku) +
                                                 "` are not available in the outlet.");
                    return false;
                }

                // The window receives the per-campaign details with their counts; a
                // CancelOperationException raised from here on is logged as a user cancel without
                // an error window.
                var result = _viewService.ShowAddPositionWindow(os, order, _credentials, redeemList, coupon);

                // An empty choice overwrites "CouponExtData" with an empty string, so
                // NormalizeOrder and UsageCoupon treat the order as having no coupon choice.
                if (!result.Entities.Any())
                {
                    _externalDataService.SetOrderExternalData("CouponExtData", string.Empty, order);
                    return false;
                }

                // Stores the coupon number in the result before saving, so UsageCoupon can look
                // the coupon up again from the saved JSON.
                result.CouponNumber = coupon.Number;

                _logger.Write(Serilog.Events.LogEventLevel.Information, _configuration.IsDebug,
                    "[{method}] User add position list {@result}]"
                    , nameof(ProcessScannerResult), result.ProductName);

                SetExternalDataToOrder(order, result, os);

                return true;
            }
            catch (EntityNotFoundException)
            {
                _viewService.ShowErrorWindow("Coupon not found. It may still be syncing from the issuing store.");
                return false;
            }
            catch (CancelOperationException ex)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Information, _configuration.IsDebug, ex,
                    "[{method}] User cancelled operation", nameof(ProcessScannerResult));
                return false;
            }
            catch (Exception e)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Error, _configuration.IsDebug, e,
                    "[{method}] Error", nameof(ProcessScannerResult));
                _viewService.ShowErrorWindow(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Issues a new coupon when the order meets at least one campaign's triggers. The coupon is
        /// saved publicly in the order's "refill_data" and queued in the sync service together with
        /// its cheque XML. GetCouponChequeData later returns that queued XML for the same order id.
        /// </summary>
        public void CreateCoupon(IOrder order, IOperationService operationService)
        {
            // An order that meets no campaign gets no coupon and no external data.
            var mcs = GetMarketingCampaign(order);
            if (!mcs.Any())
            {
                return;
            }

            // создание купон запроса 
            var newCoupon = CouponHelper.CreateCoupon(order, mcs, _configuration.TerminalId);

            //сохраняем данные о купоне в ЭД заказа
            var data = new RefillCreateOrderData()
            {
                Coupon = newCoupon.Number,
                ItemsQty = newCoupon.Campaigns.Sum(x => x.AvailableCount)
            };
            // ItemsQty is the sum over the new coupon's campaigns: counts 2 and 3 store 5.
            _externalDataService.SetOrderExternalData("refill_data",
                data.ToJson(Formatting.None),
                order, new ExternalDataCacheOptions()
                {
                    OperationService = operationService,
                    IsPublic = true,
                    Credentials = _credentials
                });

            //добавляем купон в глобальный список новых купонов
            _syncService.AddNewCoupon(new CouponCreate()
            {
                OrderId = order.Id,
                CouponRequest = newCoupon,
                ChequeData = CouponHelper.GetAfterCheque(mcs, newCoupon.Number, newCoupon.CreateAt)
            });

            _logger.Write(Serilog.Events.LogEventLevel.Information, true,
                "[{class}.{method}] Coupon created: {@data}]"
                , nameof(MarketingService), nameof(CreateCoupon), newCoupon);
        }

        /// <summary>
        /// Brings the order's lines in line with the positions saved in "CouponExtData". Each
        /// differing sku that is in the saved choice is deleted and re-added with the change
        /// amount. A failure on one sku is logged and the next sku is still processed.
        /// </summary>
        public void NormalizeOrder(IOrder order, IOperationService operationService)
        {
            var data = _externalDataService.TryGetOrderExternalData("CouponExtData", order);
            if (string.IsNullOrWhiteSpace(data))
            {
                return;
            }
            
            // Entities sharing one sku make ToDictionary throw, and this method does not catch
            // that exception.
            var desiredProducts = JsonConvert.DeserializeObject<AddPositionResult>(data)
                .Entities.ToDictionary(x => x.Sku, x => x.SelectedCount);
            // Only differences whose sku is in the saved choice are acted on below; any other sku
            // in the difference list is skipped.
            var differentSkuMap = Helpers.OrderExtension.CalculateDiff(order.GetPositionList(), desiredProducts);
            if (!differentSkuMap.Any())
            {
                return;
            }
            
            // The attention window is shown once, before any change is made.
            _viewService.ShowAttentionWindow();

            foreach (var change in differentSkuMap)
            {
                if (desiredProducts.ContainsKey(change.Sku))
                {
                    //перезачитываем ордер для обеспечения его актуальности
                    order = operationService.TryGetOrderById(order.Id);
                    _logger.Write(Serilog.Events.LogEventLevel.Information, _configuration.IsDebug,
                        "[{class}.{method}] {data}", nameof(MarketingService), nameof(NormalizeOrder),
                        change.ToString());
                    
                    // Matches order lines by product number, the same value used as the sku.
                    var positions = order.Items
                        .OfType<IOrderProductItem>()
                        .Where(x => x.Product.Number == change.Sku).ToList();

                    //если позиции не в заказе - добавляем
                    if (!positions.Any())
                    {
                        // With no line for the sku, the change amount is added as a new line.
                        AddPosition(operationService.TryGetOrderById(order.Id), change.Amount, change.Sku, operationService);
                    }
                    else
                    {
                        // Otherwise every existing line for the sku is removed and one new line
                        // with the change amount is added. After a successful pass the sku sits on
                        // a single line.
                        try
                        {
                            // With several lines for one sku, or a printed one, unprinted lines
                            // are deleted directly. Printed lines need a removal type and
                            // write-off, so they are deleted together afterwards.
                            if (positions.Count > 1 || positions[0].Status != OrderItemStatus.Added)
                            {
                                //удаляем непечатные
                                foreach (IOrderProductItem orderProductItem in positions.Where(x =>
                                    x.Status == OrderItemStatus.Added))
                                {
                                    //перезачитываем ордер для обеспечения его актуальности
                                    order = operationService.TryGetOrderById(order.Id);
                                    operationService.DeleteOrderItem(order, orderProductItem,
                                        _credentials);
                                }

                                var printed = positions.Where(x => x.Status != OrderItemStatus.Added)
                                    .ToList();
                                if (printed.Any())
                                {
                                    // The first active removal type is used for the write-off of
                                    // printed lines.
                                    var removal = operationService.GetActiveRemovalTypes().FirstOrDefault();
                                    operationService.DeletePrintedOrderItems("plugin remove position",
                                        WriteoffOptions.Auto(removal, null),
                                        order, printed, _credentials);
                                }
                            }
                            else
                            {
                                // Here there is exactly one line and it is unprinted, so a plain
                                // delete is enough.
                                foreach (IOrderProductItem orderProductItem in positions)
                                {
                                    operationService.DeleteOrderItem(
                                        operationService.TryGetOrderById(order.Id), orderProductItem, _credentials);
                                }
                            }

                            //после удаления добавляем
                            AddPosition(operationService.TryGetOrderById(order.Id), change.Amount, change.Sku,
                                operationService);
                        }
                        catch (EntityAlreadyInUseException e)
                        {
                            // An item in use is logged as a warning; lines already deleted for
                            // this sku stay deleted, and the loop moves to the next change.
                            _logger.Write(Serilog.Events.LogEventLevel.Warning, _configuration.IsDebug, e,
                                "[{class}.{method}] {exMessage}",
                                nameof(MarketingService), nameof(NormalizeOrder), e.Message);
                        }
                        catch (Exception e)
                        {
                            _logger.Write(Serilog.Events.LogEventLevel.Error, _configuration.IsDebug, e,
                                "[{class}.{method}] {exMessage}",
                                nameof(MarketingService), nameof(NormalizeOrder), e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds amount of the product for sku to the order's first guest with the product's default
        /// scale size, then marks the new line with the comment "refill". A failure to set the
        /// comment is only logged, so the added line stays without it.
        /// </summary>
        private void AddPosition(IOrder order, int amount, string sku, IOperationService operationService)
        {
            //добавляем позиции
            var pe = GetPositionEntity(sku);
            // The position id from the cache is used to load the product through the operation
            // service before adding it.
            var product = operationService.GetProductById(pe.Id);
            var position = operationService.AddOrderProductItem(amount, product,
                order, order.Guests?.FirstOrDefault(),
                product?.Scale?.DefaultSize,
                _credentials);
            try
            {
                //перезачитываем ордер для обеспечения его актуальности
                order = operationService.TryGetOrderById(order.Id);
                operationService.ChangeOrderItemComment("refill", order, position, _credentials);
            }
            catch (Exception e)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Warning, _configuration.IsDebug, e,
                    "[{class}.{method}] {exMessage}",
                    nameof(MarketingService), nameof(NormalizeOrder), e.Message);
            }
        }

        /// <summary>
        /// Saves the user's choice in two places. "refill_data" gets the coupon number and usage
        /// amount through an edit session submitted at once. "CouponExtData" gets the full
        /// AddPositionResult JSON, which NormalizeOrder and UsageCoupon read later.
        /// </summary>
        private void SetExternalDataToOrder(IOrder order, AddPositionResult result, IOperationService os)
        {
            //сохраняем данные о купоне в ЭД заказа
            var data = new RefillUsageOrderData()
            {
                Coupon = result.CouponNumber,
                ItemsQty = result.UsageAmount
            };
            var json = data.ToJson(Formatting.None);
            var editor = os.CreateEditSession();
            // Reloads the order so the edit session works on its current state.
            order = os.TryGetOrderById(order.Id);
            editor.AddOrderExternalData("refill_data",
                json, true, order);
            os.SubmitChanges(editor, _credentials);

            _externalDataService.SetOrderExternalData("CouponExtData",
                result.ToJson(Formatting.None),
                order);
        }

        /// <summary>
        /// Returns the active campaigns linked to a coupon number. It returns null for an unknown
        /// coupon and for any error, including the status checks in GetCoupon. The value is passed
        /// to GetCoupon as is, so the scan prefix is not removed here.
        /// </summary>
        public IReadOnlyList<MarketingCampaign> GetMarketingCampaign(string scanResult)
        {
            try
            {
                var coupon = GetCoupon(scanResult);
                if (coupon == null)
                {
                    return null;
                }

                return _syncService.MarketingCampaigns
                    .Where(x => coupon.Campaigns.Select(s => s.MarketingCampaignId).ToList().Contains(x.Id) && x.IsActive)
                    .ToList();
            }
            catch (Exception e)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Warning, _configuration.IsDebug, e, "Coupon not found");
                return null;
            }
        }

        /// <summary>
        /// Greedily matches active campaigns, newest first, against the order's quantities. Each
        /// matched campaign consumes its trigger amounts, so later campaigns can use only what is
        /// left, and each campaign matches at most once. For example, order {A:3} with newer X
        /// needing {A:2} and older Y needing {A:2} matches X, leaves A:1, and skips Y.
        /// </summary>
        public IReadOnlyList<MarketingCampaign> GetMarketingCampaign(IOrder order)
        {
            var posList = order.GetPositionList();
            var orderInfo = new { num = order.Number, id = order.Id, posList = posList };
            _logger.Write(Serilog.Events.LogEventLevel.Information, _configuration.IsDebug,
                "[{method}] Order processing:\r\n{@obj}", nameof(GetMarketingCampaign), orderInfo);

            // Works on a copy, so consuming quantities does not change the order's own position
            // list.
            var remainingPositions = new Dictionary<string, int>(posList);
            // final result list of matched campaigns
            var matchingCampaigns = new List<MarketingCampaign>();
            var sortedCampaigns = _syncService.MarketingCampaigns
                .Where(x => x.IsActive)
                .OrderByDescending(x => x.CreateAt);

            // loop over campaigns to match as much as possible
            foreach (var campaign in sortedCampaigns)
            {
                var triggers = campaign.TriggerPosition;

                // check if the marketing campaign meets the order
                if (triggers is not { Count: > 0 })
                {
                    _logger.Write(Serilog.Events.LogEventLevel.Warning, _configuration.IsDebug, "[{class}.{method}] Campaign {CampaignId} has no triggers",
                        nameof(MarketingService), nameof(GetMarketingCampaign), campaign.Id);
                    continue;
                }

                // whether any campaign trigger requires non-positive products amount - skip the campaign
                if (triggers.Any(x => string.IsNullOrWhiteSpace(x.Key) || x.Value <= 0))
                {
                    _logger.Write(Serilog.Events.LogEventLevel.Warning, _configuration.IsDebug, "[{class}.{method}] Campaign {CampaignId} has invalid triggers",
                        nameof(MarketingService), nameof(GetMarketingCampaign), campaign.Id);
                    continue;
                }

                // whether the left order bag is sufficient to satisfy the campaign triggers
                var enoughLeft = triggers.All(trigger =>
                    remainingPositions.TryGetValue(trigger.Key, out var leftAmount)
                    && leftAmount >= trigger.Value);
                if (!enoughLeft) continue;

                _logger.Write(Serilog.Events.LogEventLevel.Information, _configuration.IsDebug, "[{class}.{method}] Order {@orderInfo}\r\nMarketing campaign access: {@c}",
                    nameof(MarketingService), nameof(GetMarketingCampaign), orderInfo, campaign);

                // spend the bounty - modify the left products bag
                foreach (var trigger in triggers)
                {
                    // Cannot go negative or miss a key, because the check above confirmed every
                    // trigger key exists with at least the required amount.
                    remainingPositions[trigger.Key] -= trigger.Value;
                }

                // record the matched campaign - go to the next campaign
                matchingCampaigns.Add(campaign);
            }

            // Both paths return a list, never null; an order with no matches gets an empty list.
            if (!matchingCampaigns.Any()) return new List<MarketingCampaign>();

            return matchingCampaigns;
        }

        /// <summary>
        /// Returns the cheque XML for an order's coupon. A coupon queued locally by CreateCoupon
        /// for this order id wins. Otherwise the coupon comes from the sync service and is stored
        /// under a key of order number and open time, so repeated calls reuse the same value. Null
        /// campaign ids give null.
        /// </summary>
        public XElement GetCouponChequeData(IOrder order, Guid[] marketingCampaignId)
        {
            var coupon = _syncService.NewCoupons.FirstOrDefault(x => x.OrderId == order.Id);
            if (coupon != null)
            {
                _logger.Write(Serilog.Events.LogEventLevel.Information, _configuration.IsDebug,
                    "[{class}.{method}] use local data from coupon {coupon}"
                    , nameof(MarketingService), nameof(GetCouponChequeData), coupon.CouponRequest.Number);

                return coupon.ChequeData;
            }

            if (marketingCampaignId == null)
            {
                return null;
            }

            var campaign = _syncService.MarketingCampaigns
                .Where(x => marketingCampaignId.Contains(x.Id) && x.IsActive)
                .ToList();

            // Combining number and open time keeps orders that share a number from sharing stored
            // coupon data.
            var key = $"{order.Number}_{order.OpenTime}";
            var data = _externalDataService.TryGetOrderExternalData(key, order);
            if (string.IsNullOrWhiteSpace(data))
            {
                data = _syncService.CreateCoupon(order, marketingCampaignId);
                _externalDataService.SetOrderExternalData(key, data, order, new ExternalDataCacheOptions()
                {
                    IsPublic = false
                });
            }

            // The stored string goes where CreateCoupon passes the coupon number. The time is the
            // current moment of each call, so repeated calls print different times.
            return CouponHelper.GetAfterCheque(campaign, data, DateTime.Now);
        }

        /// <summary>
        /// Ends the configuration subscription; after this _configuration keeps its last value.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
