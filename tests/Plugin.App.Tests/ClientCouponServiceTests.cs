using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Models.Client;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using Serilog.Core;
using Xunit;
using CouponServer = CouponService.CouponServer;

namespace Plugin.App.Tests
{
    /// <summary>
    /// The client against the coupon service stand-in, hosted on a free port for each test.
    /// </summary>
    public class ClientCouponServiceTests : IDisposable
    {
        private static readonly Guid Refill = Guid.Parse("6f1c2a10-0000-4000-8000-000000000001");
        private static readonly Guid Bonus = Guid.Parse("6f1c2a10-0000-4000-8000-000000000002");
        /// <summary>
        /// The bonus campaign is inactive, yet GetCoupons_ReadsEveryPage expects it among the
        /// campaigns read back, so inactive campaigns are still listed.
        /// </summary>
        private const string Campaigns = @"[
            {""id"": ""6f1c2a10-0000-4000-8000-000000000001"", ""name"": ""Coffee refill"", ""is_active"": true, ""available_usage_amount"": 1},
            {""id"": ""6f1c2a10-0000-4000-8000-000000000002"", ""name"": ""Croissant bonus"", ""is_active"": false, ""available_usage_amount"": 1}]";

        /// <summary>
        /// A fresh Guid per instance keeps each test's configuration file apart from the others.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "coupon-client-" + Guid.NewGuid());
        private readonly CouponServer _server;
        private readonly TestConfiguration _configuration;
        private readonly ClientCouponService _client;

        public ClientCouponServiceTests()
        {
            _server = new CouponServer(PluginHarness.FreePrefix(), Campaigns);
            _server.Start();
            // The client gets this configuration object rather than a fixed address, which is what
            // lets the failover test redirect it by saving.
            _configuration = new TestConfiguration(_folder, _server.BaseAddress);
            _client = new ClientCouponService(Logger.None, _configuration);
        }

        /// <summary>
        /// The client is disposed before the server, then the folder with any saved configuration
        /// is removed recursively.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task SendCoupon_IssuesCouponWithRequestedCampaigns()
        {
            var coupon = await _client.SendCoupon(Request("CPN-1", (Refill, 2), (Bonus, 1)));

            Assert.Equal("CPN-1", coupon.Number);
            Assert.Equal(CouponStatus.Issued, coupon.Status);
            Assert.NotEqual(Guid.Empty, coupon.Id);
            // Each requested count comes back as AvailableUsages, in request order, with no usages
            // yet: (Refill, 2, 0) and (Bonus, 1, 0).
            Assert.Equal(new[] { (Refill, 2, 0), (Bonus, 1, 0) },
                coupon.Campaigns.Select(x => (x.MarketingCampaignId, x.AvailableUsages, x.UsageCount)));
        }

        [Fact]
        public async Task GetCoupon_FindsItByNumber()
        {
            await _client.SendCoupon(Request("CPN-1", (Refill, 1)));
            // A second coupon makes sure the lookup matches on number rather than returning the
            // first stored coupon.
            var created = await _client.SendCoupon(Request("CPN-2", (Refill, 1)));

            var found = await _client.GetCoupon("CPN-2");

            Assert.Equal(created.Id, found.Id);
        }

        [Fact]
        public async Task UseCoupon_CountsUsagesUpToTheAllowance()
        {
            var coupon = await _client.SendCoupon(Request("CPN-1", (Refill, 2)));

            // With an allowance of 2, the first use gives 1 of 2 and PartiallyRedeemed, the second
            // gives 2 of 2 and Redeemed, and a third must fail with an error other than not found.
            var partly = await _client.UseCoupon(coupon.Id, new[] { Usage(Refill, 1) });
            var fully = await _client.UseCoupon(coupon.Id, new[] { Usage(Refill, 1) });

            Assert.Equal(CouponStatus.PartiallyRedeemed, partly.Status);
            Assert.Equal(CouponStatus.Redeemed, fully.Status);
            Assert.Equal(2, fully.Campaigns.Single().UsageCount);
            await AssertFails(() => _client.UseCoupon(coupon.Id, new[] { Usage(Refill, 1) }));
        }

        [Fact]
        public async Task RefundCoupon_GivesTheUsageBack()
        {
            var coupon = await _client.SendCoupon(Request("CPN-1", (Refill, 1)));
            await _client.UseCoupon(coupon.Id, new[] { Usage(Refill, 1) });

            // Refunding the single usage takes UsageCount from 1 back to 0, and the status returns
            // to Issued.
            var refunded = await _client.RefundCoupon(coupon.Id, new[]
            {
                new RefundCouponRequest { MarketingCampaignId = Refill, UsageCount = 1, UsageOrderNumber = "2" }
            });

            Assert.Equal(CouponStatus.Issued, refunded.Status);
            Assert.Equal(0, refunded.Campaigns.Single().UsageCount);
        }

        [Fact]
        public async Task GetCoupons_ReadsEveryPage()
        {
            // The test expects all 120 coupons back from a single GetCoupons call, in the order
            // they were issued.
            var numbers = Enumerable.Range(1, 120).Select(i => $"CPN-{i}").ToList();
            foreach (var number in numbers)
                await _client.SendCoupon(Request(number, (Refill, 1)));

            var coupons = await _client.GetCoupons();
            var campaigns = await _client.GetMarketingCampaigns();

            Assert.Equal(numbers, coupons.Select(x => x.Number));
            Assert.Equal(new[] { Refill, Bonus }, campaigns.Select(x => x.Id));
        }

        [Fact]
        public async Task UnknownCoupon_IsEntityNotFound()
        {
            // An unknown number or id surfaces as EntityNotFoundException for every call, even a
            // refund with an empty list.
            await Assert.ThrowsAsync<EntityNotFoundException>(() => _client.GetCoupon("CPN-404"));
            await Assert.ThrowsAsync<EntityNotFoundException>(() => _client.UseCoupon(Guid.NewGuid(), new[] { Usage(Refill, 1) }));
            await Assert.ThrowsAsync<EntityNotFoundException>(() => _client.RefundCoupon(Guid.NewGuid(), new RefundCouponRequest[0]));
        }

        [Fact]
        public async Task SendCoupon_Again_ReturnsTheCouponThatExists()
        {
            var first = await _client.SendCoupon(Request("CPN-1", (Refill, 1)));

            // Issuing an existing number returns the stored coupon instead of failing, and the
            // server still holds a single coupon.
            var again = await _client.SendCoupon(Request("CPN-1", (Refill, 1)));

            Assert.Equal(first.Id, again.Id);
            Assert.Single(_server.Coupons);
        }

        [Fact]
        public async Task ServiceDown_Throws_AndAnotherHostFromConfigurationIsUsed()
        {
            // With the server stopped the call fails with an ordinary error, not
            // EntityNotFoundException.
            _server.Stop();
            await AssertFails(() => _client.SendCoupon(Request("CPN-1", (Refill, 1))));

            _server.Start();
            // The server is back, but the saved host points at port 1, so the call still fails:
            // the client follows the saved configuration.
            _configuration.Save(new PluginConfiguration { HostName = "http://localhost:1/" });
            await AssertFails(() => _client.SendCoupon(Request("CPN-1", (Refill, 1))));

            _configuration.Save(new PluginConfiguration { HostName = _server.BaseAddress });
            Assert.Equal("CPN-1", (await _client.SendCoupon(Request("CPN-1", (Refill, 1)))).Number);
        }

        /// <summary>A failure other than not found: the kind SyncService queues for a retry.</summary>
        private static async Task AssertFails(Func<Task> call) =>
            Assert.IsNotType<EntityNotFoundException>(await Assert.ThrowsAnyAsync<Exception>(call));

        /// <summary>
        /// Builds a coupon request with order number 1, a new terminal id and the current time;
        /// each (campaign, count) pair becomes a Campaign with that ActionId and AvailableCount.
        /// </summary>
        private static CreateCouponRequest Request(string number, params (Guid Id, int Count)[] campaigns) => new CreateCouponRequest
        {
            Number = number,
            IssuedOrderNumber = "1",
            IssuedTerminalId = Guid.NewGuid(),
            CreateAt = DateTime.Now,
            Campaigns = campaigns.Select(x => new Campaign { ActionId = x.Id, AvailableCount = x.Count }).ToList(),
        };

        private static UpdateCouponRequest Usage(Guid campaign, int count) =>
            new UpdateCouponRequest { MarketingCampaignId = campaign, UsageCount = count, UsageOrderNumber = "2" };

        /// <summary>
        /// Configuration stored as coupon_service_conf.json in the test's folder, whose default
        /// host is the address passed in.
        /// </summary>
        private class TestConfiguration : RemoteConfigurationService<PluginConfiguration>
        {
            private readonly string _hostName;

            public TestConfiguration(string folder, string hostName) : base(folder) => _hostName = hostName;

            protected override string ConfigFileName => "coupon_service_conf.json";

            protected override PluginConfiguration GetDefaultConfig() => new PluginConfiguration { HostName = _hostName };
        }
    }
}
