/*
 * Stand-in for the central coupon service: an HttpListener server holding coupons in memory and
 * campaigns read from JSON. Routes (all POST, JSON bodies, relative to the prefix):
 *   api/coupons                       create a coupon (409 DocumentAlreadyExistsException on a known number)
 *   api/coupons/search                page of coupons by filter (number, order_number, status, isActive, ...)
 *   api/coupons/{id}/usage            redeem (array of usages; 404 for an unknown coupon)
 *   api/coupons/{id}/refund           give usages back (array; 404 for an unknown coupon)
 *   api/marketing-campaigns/search    page of campaigns by filter (name, isActive)
 * Errors answer {"error": type, "message": text}. A usable coupon reads as Expired from a day past
 * its create_at, the expiry its cheque prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CouponService
{
    /// <summary>
    /// The coupon service on one prefix. Start and Stop may be called again and again (tests stop it
    /// to make calls fail); the coupons survive a Stop.
    /// </summary>
    public class CouponServer : IDisposable
    {
        private readonly object _sync = new object();
        private readonly List<Coupon> _coupons = new List<Coupon>();
        private readonly List<JObject> _campaigns;
        private readonly string _basePath;
        private HttpListener _listener;

        /// <param name="prefix">HttpListener prefix, e.g. http://localhost:5080/ (a trailing slash is added).</param>
        /// <param name="campaignsJson">JSON array of marketing campaigns.</param>
        public CouponServer(string prefix, string campaignsJson)
        {
            BaseAddress = prefix.EndsWith("/") ? prefix : prefix + "/";
            _basePath = new Uri(BaseAddress.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath;
            _campaigns = JArray.Parse(campaignsJson).Cast<JObject>().ToList();
        }

        /// <summary>The prefix the server listens on, ending with "/".</summary>
        public string BaseAddress { get; }

        /// <summary>Copies of the coupons held, with their status as read now.</summary>
        public IReadOnlyList<Coupon> Coupons
        {
            get { lock (_sync) return _coupons.Select(Read).ToList(); }
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_listener != null)
                    return;
                _listener = new HttpListener();
                _listener.Prefixes.Add(BaseAddress);
                _listener.Start();
                var listener = _listener;
                Task.Run(() => Listen(listener));
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _listener?.Close();
                _listener = null;
            }
        }

        public void Dispose() => Stop();

        private async Task Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; } // closed by Stop
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            object answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath;
                path = (path.StartsWith(_basePath) ? path.Substring(_basePath.Length) : path).Trim('/');
                answer = Route(context.Request.HttpMethod, path, body, ref status);
            }
            catch (Exception e)
            {
                var error = e as ServiceError ?? (e is JsonException
                    ? new ServiceError(400, "ValidationException", e.Message)
                    : new ServiceError(500, e.GetType().Name, e.Message));
                status = error.StatusCode;
                answer = new { error = error.Type, message = error.Message };
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away or the listener was stopped meanwhile.
            }
        }

        private object Route(string method, string path, string body, ref int status)
        {
            var usage = Regex.Match(path, "^api/coupons/([^/]+)/(usage|refund)$");
            lock (_sync)
            {
                if (method == "POST" && path == "api/coupons")
                {
                    status = 201;
                    return Create(JsonConvert.DeserializeObject<CreateCouponRequest>(body));
                }
                if (method == "POST" && path == "api/coupons/search")
                    return Page(JsonConvert.DeserializeObject<PageRequest>(body), f => SearchCoupons(f).Select(Read));
                if (method == "POST" && path == "api/marketing-campaigns/search")
                    return Page(JsonConvert.DeserializeObject<PageRequest>(body), SearchCampaigns);
                if (method == "POST" && usage.Success)
                {
                    var coupon = Guid.TryParse(usage.Groups[1].Value, out var id) ? _coupons.FirstOrDefault(x => x.Id == id) : null;
                    if (coupon == null)
                        throw new ServiceError(404, "EntityNotFoundException", $"Coupon {usage.Groups[1].Value} not found");
                    var lines = JsonConvert.DeserializeObject<List<UsageRequest>>(body) ?? new List<UsageRequest>();
                    return Read(Apply(coupon, lines, usage.Groups[2].Value == "refund"));
                }
            }

            throw new ServiceError(404, "RouteNotFound", $"No route {method} /{path}");
        }

        private Coupon Create(CreateCouponRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.Number) || request.Campaigns == null || request.Campaigns.Count == 0)
                throw new ServiceError(400, "ValidationException", "A coupon needs a number and at least one campaign");
            if (_coupons.Any(x => string.Equals(x.Number, request.Number, StringComparison.OrdinalIgnoreCase)))
                throw new ServiceError(409, "DocumentAlreadyExistsException", $"Coupon {request.Number} already exists");
            if (request.Campaigns.Any(c => _campaigns.All(x => IdOf(x) != c.ActionId) || c.AvailableCount <= 0))
                throw new ServiceError(400, "ValidationException", "Unknown campaign or a count below 1");

            var coupon = new Coupon
            {
                Id = Guid.NewGuid(),
                Number = request.Number,
                Status = CouponStatus.Issued,
                IssuedOrderNumber = request.IssuedOrderNumber,
                IssuedTerminalId = request.IssuedTerminalId,
                CreateAt = request.CreateAt ?? DateTimeOffset.Now,
                Campaigns = request.Campaigns
                    .Select(c => new CouponCampaign { MarketingCampaignId = c.ActionId, AvailableUsages = c.AvailableCount })
                    .ToList(),
            };
            _coupons.Add(coupon);
            return Read(coupon);
        }

        /// <summary>Usage adds to the counts within each campaign's allowance; refund takes them back.</summary>
        private Coupon Apply(Coupon coupon, List<UsageRequest> lines, bool refund)
        {
            if (!refund && StatusOf(coupon) == CouponStatus.Expired)
                throw new ServiceError(400, "CouponExpiredException", $"Coupon {coupon.Number} has expired");
            foreach (var group in lines.GroupBy(x => x.MarketingCampaignId))
            {
                var campaign = coupon.Campaigns.FirstOrDefault(x => x.MarketingCampaignId == group.Key)
                               ?? throw new ServiceError(400, "ValidationException", $"Coupon {coupon.Number} has no campaign {group.Key}");
                var count = group.Sum(x => x.UsageCount);
                if (group.Any(x => x.UsageCount < 0))
                    throw new ServiceError(400, "ValidationException", "A usage count below 0");
                if (!refund && campaign.UsageCount + count > campaign.AvailableUsages)
                    throw new ServiceError(400, "UsageLimitExceededException",
                        $"Coupon {coupon.Number}: {count} more usages of campaign {group.Key} exceed its allowance of {campaign.AvailableUsages}");
            }

            foreach (var line in lines)
            {
                var campaign = coupon.Campaigns.First(x => x.MarketingCampaignId == line.MarketingCampaignId);
                campaign.UsageCount = refund ? Math.Max(0, campaign.UsageCount - line.UsageCount) : campaign.UsageCount + line.UsageCount;
            }

            coupon.Status = coupon.Campaigns.All(x => x.UsageCount == 0) ? CouponStatus.Issued
                : coupon.Campaigns.All(x => x.UsageCount >= x.AvailableUsages) ? CouponStatus.Redeemed
                : CouponStatus.PartiallyRedeemed;
            return coupon;
        }

        /// <summary>The status as read now: a usable coupon a day past its creation is Expired.</summary>
        private static CouponStatus StatusOf(Coupon coupon) =>
            (coupon.Status == CouponStatus.Issued || coupon.Status == CouponStatus.PartiallyRedeemed) &&
            DateTimeOffset.Now >= coupon.CreateAt.AddDays(1)
                ? CouponStatus.Expired
                : coupon.Status;

        private static Coupon Read(Coupon coupon)
        {
            var copy = coupon.Clone();
            copy.Status = StatusOf(coupon);
            return copy;
        }

        private static Guid IdOf(JObject campaign) => Guid.Parse(campaign.Value<string>("id"));

        private IEnumerable<Coupon> SearchCoupons(JObject filter)
        {
            var number = filter?.Value<string>("number");
            var order = filter?.Value<string>("order_number");
            var campaignName = filter?.Value<string>("marketing_campaign_name");
            var statuses = filter?["status"]?.ToObject<CouponStatus[]>();
            var active = filter?.Value<bool?>("isActive");
            var named = campaignName == null ? null : SearchCampaigns(new JObject { ["name"] = campaignName }).Select(IdOf).ToList();

            return _coupons.Where(c =>
            {
                var status = StatusOf(c);
                return (number == null || string.Equals(c.Number, number, StringComparison.OrdinalIgnoreCase))
                       && (order == null || c.IssuedOrderNumber == order)
                       && (named == null || c.Campaigns.Any(x => named.Contains(x.MarketingCampaignId)))
                       && (statuses == null || statuses.Length == 0 || statuses.Contains(status))
                       && (active == null || active == (status == CouponStatus.Issued || status == CouponStatus.PartiallyRedeemed));
            });
        }

        private IEnumerable<JObject> SearchCampaigns(JObject filter)
        {
            var name = filter?.Value<string>("name");
            var active = filter?.Value<bool?>("isActive");
            return _campaigns.Where(c =>
                (name == null || (c.Value<string>("name") ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                && (active == null || c.Value<bool>("is_active") == active));
        }

        private static object Page<T>(PageRequest request, Func<JObject, IEnumerable<T>> search)
        {
            request ??= new PageRequest();
            var page = Math.Max(1, request.Page);
            var perPage = request.PerPage < 1 ? 100 : request.PerPage;
            var items = search(request.Filter).Skip((page - 1) * perPage).Take(perPage).ToList();
            return new { page, per_page = perPage, result = items };
        }
    }
}
