/*
 * Checks helpers that need no coupon service: coupon building and its cheque block, order
 * positions and item lookup, the SKU diff, CouponDetail's pick limits, URL helpers and the logger
 * Write extension. Orders come from a FrontHost in-memory host built per test in its own temp
 * folder, with separate config and data subfolders, and disposed after the test. Order tests
 * re-read the order with TryGetOrderById after adding items, so they work on its current state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using ReactiveUI;
using Resto.Front.Api.InMemory;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// Rules that need no service: coupon building and its cheque block, order positions, URLs, log levels.
/// </summary>
public class HelperTests : IDisposable
{
    private readonly FrontHost _host;

    public HelperTests()
    {
        var folder = Path.Combine(Path.GetTempPath(), "helper-tests-" + Guid.NewGuid());
        _host = new FrontHost(Path.Combine(folder, "config"), Path.Combine(folder, "data"));
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Builds a campaign with a fresh id; the %t in the default description is where GetAfterCheque
    /// puts the expiry.
    /// </summary>
    private static MarketingCampaign Campaign(Dictionary<string, int> triggers, int usages = 1,
        string description = "Refill until %t") =>
        new() { Id = Guid.NewGuid(), TriggerPosition = triggers, AvailableUsageAmount = usages, Description = description };

    [Fact]
    public void CreateCoupon_TakesSmallestTriggerMultipleAndPrefixByCampaignCount()
    {
        var order = _host.CreateOrder();
        _host.AddItem(order, _host.AddProduct("A", "A"), 5);
        _host.AddItem(order, _host.AddProduct("B", "B"), 3);
        order = _host.TryGetOrderById(order.Id);
        var terminal = Guid.NewGuid();

        var single = CouponHelper.CreateCoupon(order,
            new[] { Campaign(new() { ["A"] = 2, ["B"] = 1, ["C"] = 4 }, usages: 3) }, terminal);
        // Two campaigns switch the prefix to MCPN-; here the order has no C, and only 5 of the 9 A
        // the second campaign needs.
        var multi = CouponHelper.CreateCoupon(order,
            new[] { Campaign(new() { ["C"] = 1 }), Campaign(new() { ["A"] = 9 }) }, terminal);

        // min(5/2, 3/1) = 2 executions, C is below its threshold and ignored; 2 * 3 usages.
        Assert.StartsWith("CPN-", single.Number);
        Assert.Equal(6, single.Campaigns.Single().AvailableCount);
        // The coupon records the order number as a string and the terminal passed in.
        Assert.Equal(order.Number.ToString(), single.IssuedOrderNumber);
        Assert.Equal(terminal, single.IssuedTerminalId);
        // No trigger reached still gives one execution.
        Assert.StartsWith("MCPN-", multi.Number);
        Assert.All(multi.Campaigns, x => Assert.Equal(1, x.AvailableCount));
    }

    [Fact]
    public void GetAfterCheque_PrintsDescriptionsWithExpiryAndQr()
    {
        var created = new DateTime(2025, 3, 4, 18, 30, 0);
        // The second description is blank, so only one campaign yields a line and a wrap; the
        // expected wrap shows %t replaced by a day-month-year hours:minutes time one day after the
        // creation time.
        var cheque = CouponHelper.GetAfterCheque(
            new[] { Campaign(new()), Campaign(new(), description: " ") }, "CPN-1", created);

        Assert.Equal("center", cheque.Name.LocalName);
        Assert.Single(cheque.Elements("line"));
        Assert.Equal("Refill until 05-03-2025 18:30", cheque.Element("wrap")?.Value);
        Assert.Equal("cpn::CPN-1", cheque.Element("qrcode")?.Value);
        Assert.Throws<ArgumentException>(() => CouponHelper.GetAfterCheque(new MarketingCampaign[0], " ", null));
    }

    [Fact]
    public void GetPositionList_SumsLiveItemsPerArticleAndFloors()
    {
        var coffee = _host.AddProduct("100", "Coffee");
        var order = _host.CreateOrder();
        // Coffee totals 1.5 plus 2 compound, 3.5, floored to 3; the croissant line is deleted by a
        // user and left out.
        _host.AddItem(order, coffee, 1.5m);
        _host.AddCompoundItem(order, coffee, 2m);
        var deleted = _host.AddItem(order, _host.AddProduct("101", "Croissant"), 4);
        _host.DeleteOrderItem(order, deleted, _host.AddUser("1", "cashier"));

        var positions = _host.TryGetOrderById(order.Id).GetPositionList();

        Assert.Equal(new Dictionary<string, int> { ["100"] = 3 }, positions);
    }

    [Fact]
    public void Find_GivesLastLiveItemOfProductAndPrefersCompound()
    {
        var coffee = _host.AddProduct("100", "Coffee");
        var tea = _host.AddProduct("200", "Tea");
        var order = _host.CreateOrder();
        _host.AddItem(order, tea, 1);
        var lastTea = _host.AddItem(order, tea, 1);
        _host.AddItem(order, coffee, 1);
        var compound = _host.AddCompoundItem(order, coffee, 1);
        order = _host.TryGetOrderById(order.Id);

        // Of two tea lines the later one is returned; for coffee the compound line is also the
        // last one added, so this case does not separate the two preferences.
        Assert.Equal(lastTea.Id, order.Find(tea.Id)?.Id);
        Assert.Equal(compound.Id, order.Find(coffee.Id)?.Id);
        Assert.Null(order.Find(Guid.NewGuid()));
    }

    [Fact]
    public void CalculateDiff_ReportsOnlyReferenceSkusThatDiffer()
    {
        // Changes are read from the first dictionary to the second: A from 1 to 3 is Add by 2, B
        // from 5 to 2 is Remove by 3, D from 0 to 1 is Add by 1; equal C and X, absent from the
        // second, give nothing.
        var diff = Helpers.OrderExtension.CalculateDiff(
            new Dictionary<string, int> { ["A"] = 1, ["B"] = 5, ["C"] = 2, ["X"] = 9 },
            new Dictionary<string, int> { ["A"] = 3, ["B"] = 2, ["C"] = 2, ["D"] = 1 });

        Assert.Equal(new[]
        {
            new SkuDelta { Sku = "A", Amount = 3, Delta = 2, Type = SkuChangeType.Add },
            new SkuDelta { Sku = "B", Amount = 2, Delta = 3, Type = SkuChangeType.Remove },
            new SkuDelta { Sku = "D", Amount = 1, Delta = 1, Type = SkuChangeType.Add },
        }, diff);
    }

    [Fact]
    public void CouponDetail_KeepsPicksWithinAvailableLessUsed()
    {
        // Three available less one used leaves room for 2 picks; after one pick CanAdd is still
        // true, after the second it is false.
        var detail = new CouponDetail { AvailableCount = 3, UsingCount = 1 };
        detail.PositionList.AddRange(new[] { new PositionEntity(), new PositionEntity() });
        var seen = new List<int>();
        // WhenAnyValue emits the current 0 first, then 1 when the pick is made, which is what seen
        // records.
        using var watch = detail.PositionList[0].WhenAnyValue(x => x.SelectedCount).Subscribe(seen.Add);

        detail.PositionList[0].SelectedCount = 1;
        // The test calls UpdateCanSelect after each change before reading CanAdd and the counts.
        detail.UpdateCanSelect();
        Assert.True(detail.CanAdd);
        detail.PositionList[1].SelectedCount = 1;
        detail.UpdateCanSelect();

        Assert.Equal((2, 2, false), (detail.RemainingCount, detail.SelectedCount, detail.CanAdd));
        Assert.Equal(new[] { 0, 1 }, seen);
    }

    /// <summary>
    /// A bare host gets https; a relative path is added under the base path, while a path starting
    /// with / replaces it.
    /// </summary>
    [Theory]
    [InlineData("api.test", "api/coupons", "https://api.test/api/coupons")]
    [InlineData("http://localhost:5080/base", "api/coupons", "http://localhost:5080/base/api/coupons")]
    [InlineData("http://localhost:5080/base/", "/api", "http://localhost:5080/api")]
    public void FormatePath_AddsSchemeAndKeepsBasePath(string host, string path, string expected)
    {
        Assert.Equal(expected, StringHelper.FormatePath(host, path));
    }

    [Fact]
    public void FormatePath_RefusesEmptyHost()
    {
        // A host that is only whitespace is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => StringHelper.FormatePath(" ", "api"));
    }

    [Theory]
    [InlineData(" api.test ", true, "api.test")]
    [InlineData("http://localhost:5080/x", true, "localhost")]
    [InlineData("localhost:5080", true, "localhost")]
    [InlineData("", false, null)]
    [InlineData("http://", false, null)]
    public void TryNormalize_AcceptsHostsWithOrWithoutScheme(string input, bool ok, string host)
    {
        // The first out value is ignored here; the normalized host drops scheme, port, path and
        // surrounding spaces, and is null when the input holds no host.
        Assert.Equal(ok, StringHelper.TryNormalize(input, out _, out var normalized));
        Assert.Equal(host, normalized);
    }

    [Fact]
    public void LoggerWrite_KeepsTheFatalLevelWithAndWithoutException()
    {
        var events = new Events();
        ILogger logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();

        logger.Write(LogEventLevel.Fatal, false, "plain {n}", 1);
        logger.Write(LogEventLevel.Fatal, false, new Exception("failed"), "with exception {n}", 2);

        Assert.Equal(2, events.Count);
        Assert.All(events, x => Assert.Equal(LogEventLevel.Fatal, x.Level));
    }

    /// <summary>
    /// A list that is also a sink, so the test counts and inspects the events directly.
    /// </summary>
    private sealed class Events : List<LogEvent>, ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Add(logEvent);
    }
}
