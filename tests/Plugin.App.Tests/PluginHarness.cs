/*
 * Builds a complete test setup for each instance: an in-memory FrontHost in a fresh temporary
 * folder holding a cashier, products 100, 200 and 201 and a removal type; a local coupon server
 * seeded with three campaigns; and a configuration file that points the plugin at that server and
 * at a broker on localhost:5672. A test creates the harness, prepares coupons or the view's
 * answers, then calls Start, which makes the host current, constructs the plugin and waits for its
 * sync to load all three campaigns. Static helpers find free ports, forward a port to the broker,
 * publish bus events again and again, and poll conditions until a timeout. TestViewService takes
 * the place of the plugin's windows, recording what was shown and driving the real add-dishes view
 * model with preset counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ICredentials = Resto.Front.Api.Data.Security.ICredentials;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using RabbitMQ.Client;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.InMemory;
using Xunit;
using Server = CouponService.CouponServer;

// The plugins share one broker and Mono's file locks; one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.App.Tests;

/// <summary>
/// The plugin started in the in-memory host, with the coupon service replacement hosted here and
/// the real broker on localhost.
/// </summary>
public sealed class PluginHarness : IDisposable
{
    /// <summary>
    /// These ids match the three campaign ids in Campaigns, so tests can name a seeded campaign
    /// without reading it back from the server.
    /// </summary>
    public static readonly Guid CoffeeRefill = new("6f1c2a10-0000-4000-8000-000000000001");
    public static readonly Guid CoffeeNewest = new("6f1c2a10-0000-4000-8000-000000000002");
    public static readonly Guid FarDish = new("6f1c2a10-0000-4000-8000-000000000003");

    /// <summary>
    /// Written with single quotes for readability; the constructor swaps them for double quotes.
    /// CoffeeRefill and CoffeeNewest both watch sku 100, and CoffeeNewest has the later create_at.
    /// FarDish redeems sku 999, which the host never gets, so its dishes are missing from the
    /// outlet.
    /// </summary>
    private const string Campaigns = @"[
 {'id':'6f1c2a10-0000-4000-8000-000000000001','name':'Coffee refill','description':'Refill until %t','is_active':true,
  'available_usage_amount':1,'trigger_position':{'100':1},'redeem_position':['200','201'],'create_at':'2026-01-01T00:00:00Z'},
 {'id':'6f1c2a10-0000-4000-8000-000000000002','name':'Coffee newest','description':'Newest until %t','is_active':true,
  'available_usage_amount':1,'trigger_position':{'100':2},'redeem_position':['200'],'create_at':'2026-03-01T00:00:00Z'},
 {'id':'6f1c2a10-0000-4000-8000-000000000003','name':'Far dish','description':'Far','is_active':true,
  'available_usage_amount':1,'trigger_position':{'101':5},'redeem_position':['999'],'create_at':'2026-02-01T00:00:00Z'}]";

    /// <summary>
    /// A new GUID for each instance gives every harness empty config and data folders.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid());

    public FrontHost Host { get; }
    public Server Service { get; }
    public TestViewService View { get; } = new();
    public CouponPlugin Plugin { get; private set; }
    public Guid SalePointId { get; } = Guid.NewGuid();
    public ICredentials Cashier { get; }
    public IProduct Coffee { get; }
    public IProduct RefillCoffee { get; }

    public PluginHarness()
    {
        Host = new FrontHost(Path.Combine(_folder, "config"), Path.Combine(_folder, "data"));
        // The cashier is created with the pin that GeneralConstantsService exposes, so the harness
        // and the plugin's constants refer to the same host user.
        Cashier = Host.AddUser(new GeneralConstantsService().IikoUserPin, "Plugin");
        // Only skus 100, 200 and 201 exist in the host; 101 and 999 from the campaigns do not.
        Coffee = Host.AddProduct("100", "Coffee 0.3");
        RefillCoffee = Host.AddProduct("200", "Refill coffee");
        Host.AddProduct("201", "Refill tea");
        Host.AddRemovalType("Write-off");

        // The server listens on a port that was free a moment earlier, and the quote swap turns
        // Campaigns into valid JSON.
        Service = new Server(FreePrefix(), Campaigns.Replace('\'', '"'));
        Service.Start();

        // The file has to exist before Start because the plugin reads it when constructed.
        // SalePointId appears again in PublishUntil's routing key, and TerminalId comes from the
        // host.
        File.WriteAllText(Path.Combine(Host.ConfigurationFolder, "coupon_service_conf.json"), new JObject
        {
            ["HostName"] = Service.BaseAddress, ["MessageBusAddress"] = "localhost", ["MessageBusPort"] = 5672,
            ["MessageBusLogin"] = "guest", ["MessageBusPassword"] = "guest", ["SalePointId"] = SalePointId,
            ["TerminalGroupId"] = Guid.NewGuid(), ["TerminalId"] = Host.TerminalId,
        }.ToString());
    }

    /// <summary>An address on a free local port for a coupon service.</summary>
    public static string FreePrefix() => $"http://localhost:{FreePort()}/";

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port; the listener is stopped again, so only
    /// the number is returned.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The broker, reachable from now on at <paramref name="port"/> too (until disposed).</summary>
    public static IDisposable BrokerAt(int port)
    {
        // Each client accepted on port gets its own new connection to the broker on 5672, and two
        // CopyToAsync calls pipe bytes in both directions without being awaited. Disposing only
        // stops the listener: no new clients are accepted, but pipes already open are not closed
        // by it.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                var broker = new TcpClient("localhost", 5672);
                _ = client.GetStream().CopyToAsync(broker.GetStream());
                _ = broker.GetStream().CopyToAsync(client.GetStream());
            }
        });
        return System.Reactive.Disposables.Disposable.Create(listener.Stop);
    }

    /// <summary>Starts the plugin as the host does, with this harness's view service.</summary>
    public CouponPlugin Start()
    {
        // The host is made current before the plugin is constructed, so the plugin starts against
        // this harness's host.
        Host.SetAsCurrent();
        Plugin = new CouponPlugin(View);
        // All three campaigns from Campaigns must be synced before a test goes on; otherwise
        // WaitFor throws TimeoutException after ten seconds.
        WaitFor(() => Plugin.SyncService.MarketingCampaigns.Count == 3);
        return Plugin;
    }

    /// <summary>Issues a coupon on the coupon service directly and returns its number.</summary>
    public string IssueCoupon(Guid campaignId, int count, DateTime? createAt = null)
    {
        // The number is "CPN-T" plus the first eight hex digits of a new GUID in upper case, for
        // example "CPN-T1A2B3C4D". It carries one campaign entry. Tests pass a createAt two days
        // back to get an expired coupon.
        var request = new CreateCouponRequest
        {
            Number = "CPN-T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(),
            IssuedOrderNumber = "0",
            Campaigns = new List<Campaign> { new() { ActionId = campaignId, AvailableCount = count } },
            CreateAt = createAt ?? DateTime.Now,
        };
        // The request blocks on .Result, and EnsureSuccessStatusCode throws if the server rejects
        // the coupon, so a returned number is known to exist on the server.
        using var http = new HttpClient();
        http.PostAsync(Service.BaseAddress + "api/coupons",
            new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"))
            .Result.EnsureSuccessStatusCode();
        return request.Number;
    }

    /// <summary>Publishes a coupon event for this sale point until <paramref name="arrived"/> holds.</summary>
    public static void PublishUntil(Guid salePointId, Coupon coupon, Func<bool> arrived, int seconds = 10)
    {
        // The event is a Create MessageEvent wrapping the coupon, and the type property names the
        // command the plugin listens for.
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new MessageEvent<Coupon> { Event = SyncEvent.Create, Data = coupon }));
        using var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        using var channel = connection.CreateModel();
        var properties = channel.CreateBasicProperties();
        properties.Type = "SyncExternalCommandCouponV2";

        // The plugin binds its queue once connected, so the event is published until it arrives.
        WaitFor(() =>
        {
            // A message is sent on every poll, about every 300 ms (200 ms here plus WaitFor's 100
            // ms), so the plugin may receive the same coupon several times before arrived holds.
            channel.BasicPublish("marketing.events", $"route.id.{salePointId}", properties, body);
            Thread.Sleep(200);
            return arrived();
        }, seconds);
    }

    /// <summary>
    /// Items are added through the host, and the order is fetched again by id so the returned
    /// IOrder includes them.
    /// </summary>
    public IOrder Order(params (IProduct product, decimal amount)[] items)
    {
        var order = Host.CreateOrder();
        foreach (var (product, amount) in items)
            Host.AddItem(order, product, amount);
        return Host.TryGetOrderById(order.Id);
    }

    /// <summary>
    /// The condition is checked before any sleep, so a condition that already holds returns at
    /// once. Otherwise it is polled every 100 ms against local time, and TimeoutException is thrown
    /// once the deadline passes.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until)
                throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Plugin is null when Start was never called. The plugin is disposed before the server and
        // host it uses.
        Plugin?.Dispose();
        Service.Dispose();
        Host.Dispose();
    }
}

/// <summary>
/// The tests' own windows: records what was shown, answers the dish window as told and, as the
/// plugin's own view service does, throws the error the window reports.
/// </summary>
public sealed class TestViewService : IViewService
{
    /// <summary>
    /// Messages are kept in the order the error windows were shown.
    /// </summary>
    public List<string> Errors { get; } = new();
    public string ScanValue { get; set; }
    public int ScanWindows { get; private set; }
    /// <summary>
    /// Called in place of the configuration window, so a test can save configuration as if the user
    /// did.
    /// </summary>
    public Action OnConfigurationWindow { get; set; }
    public int Attentions { get; private set; }
    public int DishWindows { get; private set; }
    /// <summary>
    /// Holds the details passed to the most recent add-dishes window.
    /// </summary>
    public IReadOnlyList<CouponDetail> ShownDetails { get; private set; }

    /// <summary>The counts by sku the add-dishes window's view model picks and applies; null cancels the window.</summary>
    public IReadOnlyDictionary<string, int> Counts { get; set; }

    public string ShowScanWindow()
    {
        ScanWindows++;
        return ScanValue;
    }

    public AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order,
        ICredentials credentials, IReadOnlyList<CouponDetail> couponDetails, Coupon coupon)
    {
        // The window is counted before the cancel check, so a cancelled window still adds to
        // DishWindows.
        DishWindows++;
        ShownDetails = couponDetails;
        if (Counts == null)
            throw new CancelOperationException();

        // The view model reports through the Result or OnError callback; either one sets the event
        // that the thread waits on below.
        AddPositionResult result = null;
        Exception error = null;
        using var reported = new ManualResetEventSlim();
        var viewModel = new AddedProductToOrderViewModel(null, Serilog.Core.Logger.None, operationService,
            credentials, new AddedProductAggregate
            {
                Order = order, CouponDetailList = couponDetails,
                Result = r => { result = r; reported.Set(); }, OnError = e => { error = e; reported.Set(); },
            });
        // Every position gets a count from Counts by sku, and 0 for skus not listed. For example,
        // {200:2, 201:1} picks two refill coffees and one refill tea.
        foreach (var position in viewModel.CouponDetails.SelectMany(x => x.PositionList))
            position.SelectedCount = Counts.TryGetValue(position.Sku, out var count) ? count : 0;

        // Close() and Dispose() reach WPF: under Mono, Close() fails after the result is reported, as
        // expected, and the view model is not disposed.
        viewModel.ApplyCommand.Execute().Subscribe(_ => { }, _ => { });
        // If neither callback fires within ten seconds, the test fails here.
        Assert.True(reported.Wait(TimeSpan.FromSeconds(10)));
        // A reported result is returned; otherwise the reported error is thrown, as the plugin's
        // own view service does.
        return result ?? throw error;
    }

    public void ShowErrorWindow(string message) => Errors.Add(message);

    public void ShowAttentionWindow() => Attentions++;

    public void ShowConfigurationWindow() => OnConfigurationWindow?.Invoke();
}
