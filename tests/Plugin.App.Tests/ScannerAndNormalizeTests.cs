/*
 * Tests the refusal and success paths of ProcessScannerResult and the payment screen's
 * normalization of coupon dishes. Barcodes are scanned through the harness's host, and results are
 * read from the host's order lines, the external data the plugin writes, and TestViewService's
 * errors, windows and shown details. Each test gets a new harness and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// The branches of ProcessScannerResult and NormalizeOrder, with the tests' own windows.
/// </summary>
public class ScannerAndNormalizeTests : IDisposable
{
    private readonly PluginHarness _harness = new();

    public void Dispose() => _harness.Dispose();

    [Fact]
    public void Scan_RefusesBadCodesWithTheirErrorWindow()
    {
        var plugin = _harness.Start();
        var order = _harness.Order((_harness.RefillCoffee, 1));
        // Issued two days back, so it is already expired when scanned.
        var expired = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1, DateTime.Now.AddDays(-2));
        var redeemed = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1);
        _harness.View.Counts = new Dictionary<string, int> { ["200"] = 1 };
        // The one usage of redeemed is spent by a scan and UsageCoupon, so scanning it again finds
        // it fully redeemed.
        Assert.True(plugin.MarketingService.ProcessScannerResult("cpn::" + redeemed, order));
        plugin.MarketingService.UsageCoupon(_harness.Host.TryGetOrderById(order.Id));
        var held = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1);
        // Held is marked as used by a different order through SyncService.
        plugin.SyncService.UsingCoupon(plugin.SyncService.GetCoupon(held), _harness.Order());
        // FarDish redeems sku 999, which the host does not have.
        var farDish = _harness.IssueCoupon(PluginHarness.FarDish, 1);

        // Each code is scanned on a new empty order; "CPN-1" lacks the "cpn::" prefix.
        foreach (var code in new[] { "CPN-1", "cpn::CPN-UNKNOWN", "cpn::" + expired, "cpn::" + redeemed, "cpn::" + held, "cpn::" + farDish })
            Assert.False(_harness.Host.ScanBarcode(code, _harness.Order()));

        // One error window per refused code, in the order the codes were scanned.
        Assert.Equal(new[]
        {
            "This scan result is not a valid coupon.",
            "Coupon not found. It may still be syncing from the issuing store.",
            "This coupon has expired.",
            "This coupon has already been fully redeemed.",
            $"Coupon [{held}] is already used by another order.",
            "Dishes with SKU `999` are not available in the outlet.",
        }, _harness.View.Errors);
        // The only dish window is the earlier successful scan of redeemed; no refused code reaches
        // one.
        Assert.Equal(1, _harness.View.DishWindows);
    }

    [Fact]
    public void Scan_PickedDishesReplaceTheirLinesWithRefillCommentAndAreStoredAndCancelStoresNothing()
    {
        _harness.Start();
        var number = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 3);
        var order = _harness.Order((_harness.RefillCoffee, 1));

        // Counts is still null, so the dish window cancels, the scan returns false and nothing is
        // stored.
        Assert.False(_harness.Host.ScanBarcode("cpn::" + number, order));
        Assert.Null(_harness.Host.TryGetOrderExternalData(order, CouponHelper.CouponExtDataKey));
        // Two of 200 and one of 201 use all three usages of the coupon.
        _harness.View.Counts = new Dictionary<string, int> { ["200"] = 2, ["201"] = 1 };
        Assert.True(_harness.Host.ScanBarcode("cpn::" + number, order));

        var detail = Assert.Single(_harness.View.ShownDetails);
        Assert.Equal(3, detail.RemainingCount);
        Assert.Equal(new[] { "200", "201" }, detail.PositionList.Select(x => x.Sku));
        var lines = _harness.Host.TryGetOrderById(order.Id).Items.OfType<IOrderProductItem>().ToList();
        // The existing 200 line and the picks end as a 200 line of two and a 201 line of one, both
        // commented "refill".
        Assert.Equal(new[] { ("200", 2m, "refill"), ("201", 1m, "refill") },
            lines.Select(x => (x.Product.Number, x.Amount, x.Comment)).OrderBy(x => x.Number));
        var refill = JObject.Parse(_harness.Host.TryGetOrderExternalData(order, CouponHelper.CouponOlapDataKey));
        Assert.Equal(number, (string)refill["coupon"]);
        // items_qty is 3, the picked total of 2 + 1.
        Assert.Equal(3, (int)refill["items_qty"]);
        Assert.Contains(number, _harness.Host.TryGetOrderExternalData(order, CouponHelper.CouponExtDataKey));
        Assert.Empty(_harness.View.Errors);
    }

    [Fact]
    public void Scan_OrderChangeThatFailsShowsItsErrorAndStoresNothing()
    {
        _harness.Start();
        var number = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1);
        var order = _harness.Order((_harness.RefillCoffee, 1));
        // The item is printed before the scan, so the plugin's change to that line fails.
        _harness.Host.PrintItems(order);
        _harness.View.Counts = new Dictionary<string, int> { ["200"] = 1 };

        Assert.False(_harness.Host.ScanBarcode("cpn::" + number, order));

        // Exactly one error window, and no coupon data is stored.
        Assert.Single(_harness.View.Errors);
        Assert.Null(_harness.Host.TryGetOrderExternalData(order, CouponHelper.CouponExtDataKey));
    }

    [Fact]
    public void Scan_LeavesOutACampaignThatIsNotSynced()
    {
        var plugin = _harness.Start();
        // One campaign id is unknown to the plugin and the other is CoffeeRefill, so only
        // CoffeeRefill can be shown.
        var coupon = new Coupon
        {
            Id = Guid.NewGuid(), Number = "CPN-PART", Status = CouponStatus.Issued, CreateAt = DateTimeOffset.Now,
            Campaigns = new List<CouponCampaign>
            {
                new() { MarketingCampaignId = Guid.NewGuid(), AvailableUsages = 1 },
                new() { MarketingCampaignId = PluginHarness.CoffeeRefill, AvailableUsages = 1 },
            },
        };
        PluginHarness.PublishUntil(_harness.SalePointId, coupon, () => plugin.SyncService.Coupons.Any(x => x.Id == coupon.Id));
        _harness.View.Counts = new Dictionary<string, int> { ["200"] = 1 };

        Assert.True(_harness.Host.ScanBarcode("cpn::CPN-PART", _harness.Order()));
        Assert.Equal(PluginHarness.CoffeeRefill, Assert.Single(_harness.View.ShownDetails).MarketingCampaignId);
    }

    /// <summary>
    /// Each case gives the number of 200 lines, the amount on each, whether they are printed, and
    /// how many are deleted first. For example, (3, 1, false, 1) leaves two live lines of one,
    /// which come down to one. (0, 0, false, 0) starts with no lines and ends with one.
    /// </summary>
    [Theory]
    [InlineData(0, 0, false, 0)]
    [InlineData(1, 3, false, 0)]
    [InlineData(1, 3, true, 0)]
    [InlineData(2, 1, true, 0)]
    [InlineData(3, 1, false, 1)]
    public void PaymentScreen_BringsCouponDishesBackToThePickedCount(int lines, int amount, bool printed, int deleted)
    {
        _harness.Start();
        var host = _harness.Host;
        var order = _harness.Order();
        var items = Enumerable.Range(0, lines).Select(_ => host.AddItem(order, _harness.RefillCoffee, amount)).ToList();
        // The first lines are deleted by the cashier before printing and before the coupon data is
        // written.
        foreach (var item in items.Take(deleted))
            host.DeleteOrderItem(order, item, _harness.Cashier);
        if (printed)
            host.PrintItems(order);
        // The coupon data is written straight through an edit session, as a scan would store it,
        // selecting one 200 without opening the dish window.
        var session = host.CreateEditSession();
        session.AddOrderExternalData(CouponHelper.CouponExtDataKey,
            JsonConvert.SerializeObject(new AddPositionResult
            {
                ProductName = new List<string> { "Refill coffee" },
                Entities = new List<Position>
                    { new() { MarketingCampaignId = PluginHarness.CoffeeRefill, SelectedCount = 1, Sku = "200", Name = "Refill coffee" } },
                UsageAmount = 1,
            }), false, order);
        host.SubmitChanges(session, _harness.Cashier);

        host.NavigateToPayment(order);

        // Deleted lines are excluded, so only live lines are counted.
        var live = host.TryGetOrderById(order.Id).Items.OfType<IOrderProductItem>().Where(x => !x.Deleted).ToList();
        var line = Assert.Single(live);
        Assert.Equal(1, line.Amount);
        Assert.Equal("refill", line.Comment);
        // In every case one attention window is shown while the dishes are brought back to the
        // picked count.
        Assert.Equal(1, _harness.View.Attentions);
    }
}
