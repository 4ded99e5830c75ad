/*
 * Example host: does the host's part and no more. It builds the in-memory host with a terminal and
 * products, loads the plugin, runs one order through the payment screen and its closing, prints
 * what the plugin left on the order and what the coupon service got, and stops the plugin. The
 * coupon service's address and the broker come from coupon_service_conf.json in the configuration
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Plugin.App;
using Plugin.App.Services;
using Resto.Front.Api.InMemory;

namespace ExampleHost;

public static class Program
{
    /// <param name="args">[configuration folder] [data folder] [coupon number]: with a coupon number the
    /// plugin keeps running until Enter (to push events by hand), then says what it knows of that coupon</param>
    public static int Main(string[] args)
    {
        var configFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
        var dataFolder = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
        var configuration = JObject.Parse(File.ReadAllText(Path.Combine(configFolder, "coupon_service_conf.json")));

        using var host = new FrontHost(configFolder, dataFolder,
            (Guid)configuration["TerminalId"], (Guid)configuration["TerminalGroupId"], (Guid)configuration["SalePointId"]);
        host.AddUser(new GeneralConstantsService().IikoUserPin, "Plugin");
        var coffee = host.AddProduct("100", "Coffee 0.3");
        host.AddProduct("101", "Croissant");
        host.AddProduct("200", "Refill coffee");
        host.AddProduct("201", "Refill tea");

        host.LoadPlugin(typeof(CouponPlugin));
        Console.WriteLine("Plugin loaded; buttons: " + string.Join(", ", host.OrderEditButtons) + ", "
                          + string.Join(", ", host.PluginsMenuButtons));

        // The plugin loads campaigns from the coupon service in the background.
        Thread.Sleep(3000);
        var order = host.CreateOrder("Guest 1");
        host.AddItem(order, coffee, 2);
        host.NavigateToPayment(order);
        Console.WriteLine("Order data after the payment screen:");
        foreach (var data in host.GetOrderExternalData(order))
            Console.WriteLine($"  {data.Key} = {data.Value}");

        var cheque = ((CouponPlugin)host.Plugin).MarketingService.GetCouponChequeData(order, null);
        Console.WriteLine("Cheque block: " + cheque);

        host.CloseOrder(order);
        var number = (string)JObject.Parse(host.TryGetOrderExternalData(order, "refill_data") ?? "{}")["coupon"];
        var received = WaitForCoupon((string)configuration["HostName"], number);
        Console.WriteLine("Coupon service got: " + (received ?? "nothing"));

        if (args.Length > 2)
        {
            Console.WriteLine($"Plugin running; push events now, then press Enter to look up {args[2]}.");
            Console.ReadLine();
            var campaigns = ((CouponPlugin)host.Plugin).MarketingService.GetMarketingCampaign(args[2]);
            Console.WriteLine($"Campaigns of {args[2]}: "
                              + (campaigns == null ? "coupon not known" : string.Join(", ", campaigns.Select(x => x.Name))));
        }

        host.UnloadPlugin();
        Console.WriteLine("Plugin stopped.");
        return received == null ? 1 : 0;
    }

    /// <summary>
    /// Asks the coupon service for the coupon with this number until it answers, for up to 20 s.
    /// </summary>
    private static string WaitForCoupon(string hostName, string number)
    {
        using var http = new HttpClient { BaseAddress = new Uri(hostName.EndsWith("/") ? hostName : hostName + "/") };
        var body = new JObject { ["page"] = 1, ["per_page"] = 10, ["filter"] = new JObject { ["number"] = number } };
        for (var i = 0; i < 40 && number != null; i++)
        {
            var answer = http.PostAsync("api/coupons/search",
                    new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
                .Result.Content.ReadAsStringAsync().Result;
            if (JObject.Parse(answer)["result"] is JArray { Count: > 0 } found)
                return found[0].ToString();
            Thread.Sleep(500);
        }

        return null;
    }
}
