/*
 * Runs the plugin end to end through PluginHarness: it starts as the host starts it, and results
 * are checked on the host's registrations and orders, the coupon server's stored coupons, the
 * plugin's sync and storage services and the harness's view records. Each test gets a new harness
 * from the field initializer, and Dispose tears it down, so no host, server, plugin or bus binding
 * is shared between tests. Several tests stop and restart the coupon server or hide the broker to
 * show that queued work is delivered once the service answers again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Models.Client;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// Tests of the plugin as a whole, started as the host starts it.
/// </summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test, so each test has its own harness,
    /// temporary folder and server port.
    /// </summary>
    private readonly PluginHarness _harness = new();

    public void Dispose() => _harness.Dispose();

    [Fact]
    public void Start_RegistersButtonsAndSubscriptionsAndLoadsCampaignsAndCoupons()
    {
        // The coupon is issued before Start, so it is already on the server when the plugin first
        // syncs.
        var number = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1);

        var plugin = _harness.Start();
        var host = _harness.Host;

        // Exactly these two order-edit buttons, in this order.
        Assert.Equal(new[] { "Scan coupon", "[Refill] Change items" }, host.OrderEditButtons);
        Assert.Equal(new[] { "[Coupon service] Configuration" }, host.PluginsMenuButtons);
        Assert.Equal(1, host.OrderChangedSubscriptionCount);
        Assert.Equal(1, host.NavigatingToPaymentScreenSubscriptionCount);
        Assert.Equal(1, host.OrderEditBarcodeScannedSubscriptionCount);
        // Coupons are synced in the background, so this waits instead of asserting right away.
        PluginHarness.WaitFor(() => plugin.SyncService.Coupons.Any(x => x.Number == number));
    }

    [Fact]
    public void PaymentScreen_StagesCouponOfNewestCampaignWithChequeAndRefillData()
    {
        var plugin = _harness.Start();
        // Two coffees of sku 100 meet both CoffeeRefill's trigger of one and CoffeeNewest's
        // trigger of two.
        var order = _harness.Order((_harness.Coffee, 2));

        _harness.Host.NavigateToPayment(order);

        // The newest campaign takes both coffees, so the older one gets none.
        var staged = Assert.Single(plugin.SyncService.NewCoupons);
        Assert.Equal(order.Id, staged.OrderId);
        var campaign = Assert.Single(staged.CouponRequest.Campaigns);
        Assert.Equal(PluginHarness.CoffeeNewest, campaign.ActionId);
        // The count matches the available_usage_amount of 1 that CoffeeNewest has in the seeded
        // campaigns.
        Assert.Equal(1, campaign.AvailableCount);
        Assert.Contains("Newest until", staged.ChequeData.ToString());
        // The refill data stored on the order is JSON that names the staged coupon number and its
        // items_qty.
        var refill = JObject.Parse(_harness.Host.TryGetOrderExternalData(order, CouponHelper.CouponOlapDataKey));
        Assert.Equal(staged.CouponRequest.Number, (string)refill["coupon"]);
        Assert.Equal(1, (int)refill["items_qty"]);
        // Passing null campaigns for a staged order gives back the same cheque data that was
        // staged at payment.
        Assert.Equal(staged.ChequeData.ToString(), plugin.MarketingService.GetCouponChequeData(order, null).ToString());
    }

    [Fact]
    public void OrderClosed_WithServiceDown_CouponWaitsInStorageAndGoesWhenServiceIsBack()
    {
        var plugin = _harness.Start();
        var order = _harness.Order((_harness.Coffee, 1));
        _harness.Host.NavigateToPayment(order);
        var number = plugin.SyncService.NewCoupons.Single().CouponRequest.Number;
        // The server is stopped after staging, so the upload when the order closes cannot reach
        // it.
        _harness.Service.Stop();

        _harness.Host.CloseOrder(order);

        // The coupon leaves NewCoupons and waits in the storage queue; once the server is back, it
        // is sent within 30 seconds and the queue empties.
        PluginHarness.WaitFor(() => plugin.StorageService.Queue.Count() == 1);
        Assert.Empty(plugin.SyncService.NewCoupons);
        _harness.Service.Start();
        PluginHarness.WaitFor(() => _harness.Service.Coupons.Any(x => x.Number == number), 30);
        PluginHarness.WaitFor(() => plugin.StorageService.Queue.Count() == 0);
    }

    [Fact]
    public void BusCouponEvent_ReachesStorage()
    {
        var plugin = _harness.Start();
        var coupon = new Coupon { Id = Guid.NewGuid(), Number = "CPN-BUS", Status = CouponStatus.Issued, CreateAt = DateTimeOffset.Now };

        // The event counts as arrived only when storage holds the coupon under its id with the
        // published number.
        PluginHarness.PublishUntil(_harness.SalePointId, coupon,
            () => plugin.StorageService.Coupons.FindById(coupon.Id)?.Number == "CPN-BUS");
    }

    [Fact]
    public void BusUnreachableAtStartOrAfterConfigurationChange_IsConnectedOnceItAnswers()
    {
        var path = Path.Combine(_harness.Host.ConfigurationFolder, "coupon_service_conf.json");
        var configuration = JObject.Parse(File.ReadAllText(path));
        // Nothing listens on this port, so the plugin's bus connection fails at startup.
        configuration["MessageBusPort"] = PluginHarness.FreePort();
        File.WriteAllText(path, configuration.ToString());
        var plugin = _harness.Start();
        // Forwards the given port to the real broker only while publishing, up to 30 seconds, so
        // the coupon can arrive only over a connection the plugin makes after the broker starts
        // answering.
        void ArrivesOnceTheBrokerIsAt(int port, Guid salePointId)
        {
            var coupon = new Coupon { Id = Guid.NewGuid(), Number = "CPN-LATE", Status = CouponStatus.Issued, CreateAt = DateTimeOffset.Now };
            using (PluginHarness.BrokerAt(port))
                PluginHarness.PublishUntil(salePointId, coupon, () => plugin.StorageService.Coupons.FindById(coupon.Id) != null, 30);
        }

        // The first round uses the port and sale point written before Start.
        ArrivesOnceTheBrokerIsAt((int)configuration["MessageBusPort"], _harness.SalePointId);

        // A deep copy through JSON, so changing it does not change the object Get returned before
        // Save is called.
        var changed = JsonConvert.DeserializeObject<PluginConfiguration>(JsonConvert.SerializeObject(plugin.ConfigurationService.Get()));
        changed.MessageBusPort = PluginHarness.FreePort();
        // A new sale point changes the routing key, so the second event reaches the plugin only if
        // it rebound after Save.
        changed.SalePointId = Guid.NewGuid();
        plugin.ConfigurationService.Save(changed);
        ArrivesOnceTheBrokerIsAt(changed.MessageBusPort, changed.SalePointId);
    }

    [Fact]
    public void ScanCouponButton_TakesTheScannedCodeDownTheScanPath()
    {
        _harness.Start();
        // The "cpn::" prefix is the form the scan path accepts; Counts is still null, so the dish
        // window cancels but is still counted.
        _harness.View.ScanValue = "cpn::" + _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1);

        _harness.Host.PressOrderEditButton("Scan coupon", _harness.Order());

        Assert.Equal(1, _harness.View.ScanWindows);
        Assert.Equal(1, _harness.View.DishWindows);
    }

    [Fact]
    public void RefillChangeButton_ReopensTheStoredCouponElseScans()
    {
        _harness.Start();
        var number = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1);
        var order = _harness.Order();

        _harness.Host.PressOrderEditButton("[Refill] Change items", order);
        // With no coupon stored on the order, the button opens the scan window and no dish window.
        Assert.Equal((1, 0), (_harness.View.ScanWindows, _harness.View.DishWindows));
        _harness.View.Counts = new Dictionary<string, int> { ["200"] = 1 };
        // A successful scan with one refill coffee picked stores the coupon on the order.
        Assert.True(_harness.Host.ScanBarcode("cpn::" + number, order));
        // Now the button reopens the dish window for the stored coupon without scanning, giving
        // one scan and two dish windows in total.
        _harness.Host.PressOrderEditButton("[Refill] Change items", order);

        Assert.Equal((1, 2), (_harness.View.ScanWindows, _harness.View.DishWindows));
    }

    [Fact]
    public void ConfigurationSaved_ReconnectsTheBusAndReachesMarketing()
    {
        var plugin = _harness.Start();
        var changed = JsonConvert.DeserializeObject<PluginConfiguration>(JsonConvert.SerializeObject(plugin.ConfigurationService.Get()));
        changed.SalePointId = Guid.NewGuid();
        changed.TerminalId = Guid.NewGuid();
        // The save happens when the plugin opens its configuration window, that is, through the
        // menu button.
        _harness.View.OnConfigurationWindow = () => plugin.ConfigurationService.Save(changed);

        _harness.Host.PressPluginsMenuButton("[Coupon service] Configuration");

        var coupon = new Coupon { Id = Guid.NewGuid(), Number = "CPN-MOVED", Status = CouponStatus.Issued, CreateAt = DateTimeOffset.Now };
        // The coupon is published under the new sale point, so it arrives only if the bus rebound
        // after the save.
        PluginHarness.PublishUntil(changed.SalePointId, coupon, () => plugin.StorageService.Coupons.FindById(coupon.Id) != null);
        // MarketingService takes the change after a quiet second.
        System.Threading.Thread.Sleep(1500);
        // A new order with one coffee is staged at payment, after the wait for MarketingService to
        // take the change.
        _harness.Host.NavigateToPayment(_harness.Order((_harness.Coffee, 1)));
        Assert.Equal(changed.TerminalId, plugin.SyncService.NewCoupons.Single().CouponRequest.IssuedTerminalId);
    }

    [Fact]
    public void GetCouponChequeData_CreatesCouponOnceForUnstagedOrder()
    {
        var plugin = _harness.Start();
        var order = _harness.Order();

        // The order has no items, so the campaign is passed explicitly; the second call checks
        // that the coupon is not issued twice.
        var first = plugin.MarketingService.GetCouponChequeData(order, new[] { PluginHarness.CoffeeRefill });
        var again = plugin.MarketingService.GetCouponChequeData(order, new[] { PluginHarness.CoffeeRefill });

        var qr = first.Element("qrcode")?.Value;
        // The description "Refill until %t" comes back with a date one day ahead, in dd-MM-yyyy
        // form.
        Assert.StartsWith("Refill until " + DateTime.Now.AddDays(1).ToString("dd-MM-yyyy"), first.Element("wrap")?.Value);
        Assert.Equal(qr, again.Element("qrcode")?.Value);
        // The server holds exactly one coupon whose number, with the "cpn::" prefix, equals the QR
        // code.
        Assert.Single(_harness.Service.Coupons, x => "cpn::" + x.Number == qr);
    }

    [Fact]
    public void UsageCoupon_ThenRefundCoupon_ChangeTheServiceCounts()
    {
        var plugin = _harness.Start();
        // Two usages are issued so one can be spent; Counts picks one refill coffee in the dish
        // window.
        var number = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 2);
        var order = _harness.Order((_harness.RefillCoffee, 1));
        _harness.View.Counts = new Dictionary<string, int> { ["200"] = 1 };
        Assert.True(plugin.MarketingService.ProcessScannerResult("cpn::" + number, order));

        Assert.True(plugin.MarketingService.UsageCoupon(order));
        // The server's usage count goes from 0 to 1, and the order gets the update external data.
        Assert.Equal(1, _harness.Service.Coupons.Single(x => x.Number == number).Campaigns.Single().UsageCount);
        Assert.NotNull(_harness.Host.TryGetOrderExternalData(order, CouponHelper.UpdateCouponExtDataKey));

        plugin.MarketingService.RefundCoupon(number, order);
        // The refund brings the server's usage count back to 0.
        Assert.Equal(0, _harness.Service.Coupons.Single(x => x.Number == number).Campaigns.Single().UsageCount);
    }

    [Fact]
    public void UsageCoupon_QueuedWhileServiceIsDown_IsRefundedOnceItWent()
    {
        var number = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 2);
        var plugin = _harness.Start();
        // Waits until the coupon is synced, since the scan runs after the server is stopped.
        PluginHarness.WaitFor(() => plugin.SyncService.Coupons.Any(x => x.Number == number));
        var order = _harness.Order((_harness.RefillCoffee, 1));
        _harness.View.Counts = new Dictionary<string, int> { ["200"] = 1 };
        Assert.True(plugin.MarketingService.ProcessScannerResult("cpn::" + number, order));
        _harness.Service.Stop();

        // UsageCoupon returns true even with the server down; the usage reaches the server within
        // 30 seconds of its restart, and only then is the refund issued.
        Assert.True(plugin.MarketingService.UsageCoupon(order));
        _harness.Service.Start();
        int Used() => _harness.Service.Coupons.Single(x => x.Number == number).Campaigns.Single().UsageCount;
        PluginHarness.WaitFor(() => Used() == 1, 30);

        plugin.MarketingService.RefundCoupon(number, order);
        Assert.Equal(0, Used());
    }

    [Fact]
    public void GetMarketingCampaign_GivesTheCouponsCampaignsOrNull()
    {
        var plugin = _harness.Start();
        var number = _harness.IssueCoupon(PluginHarness.CoffeeRefill, 1);

        Assert.Equal(PluginHarness.CoffeeRefill, plugin.MarketingService.GetMarketingCampaign(number).Single().Id);
        // An unknown number gives null, not an empty list.
        Assert.Null(plugin.MarketingService.GetMarketingCampaign("CPN-UNKNOWN"));
    }

    [Fact]
    public void EmptyBarcode_IsRefusedBeforeAnyWindow()
    {
        _harness.Start();

        // An empty code is refused with no error window and no dish window.
        Assert.False(_harness.Host.ScanBarcode("", _harness.Order()));
        Assert.Empty(_harness.View.Errors);
        Assert.Equal(0, _harness.View.DishWindows);
    }
}
