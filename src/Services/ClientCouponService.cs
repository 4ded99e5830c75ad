/*
 * HTTP client of the central coupon service (JSON bodies, POST routes under PluginConfiguration.HostName):
 * api/coupons, api/coupons/search, api/coupons/{id}/usage, api/coupons/{id}/refund and
 * api/marketing-campaigns/search. Callers block on these tasks (GetAwaiter().GetResult()), so every
 * await leaves the caller's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.Sdk.Services;
using Serilog;
using LogLevel = Serilog.Events.LogEventLevel;

namespace Plugin.App.Services
{
    /// <summary>
    /// Talks to the coupon service at the configured HostName, following configuration changes.
    /// A coupon the service does not know ends in EntityNotFoundException; any other failure throws,
    /// so that SyncService queues the call for a retry.
    /// </summary>
    public class ClientCouponService : IClientCouponService, IDisposable
    {
        private const int PerPage = 50;
        private const string CouponsPath = "api/coupons";
        private const string CouponSearchPath = "api/coupons/search";
        private const string CampaignSearchPath = "api/marketing-campaigns/search";

        private readonly ILogger _logger;
        private readonly IDisposable _configurationSubscription;
        /// <summary>
        /// Short timeout: the payment screen waits for SendCoupon, and a failed call is retried
        /// from the queue anyway.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private PluginConfiguration _pluginConfiguration;

        public ClientCouponService(ILogger logger, RemoteConfigurationService<PluginConfiguration> configurationService)
        {
            _logger = logger;
            _pluginConfiguration = configurationService.Get();
            _configurationSubscription = configurationService.Changed.Subscribe(x => _pluginConfiguration = x);
        }

        /// <summary>
        /// A create the service already holds (a retried create that had reached it) returns the
        /// coupon it holds under that number.
        /// </summary>
        public async Task<Coupon> SendCoupon(CreateCouponRequest request, CancellationToken token = default)
        {
            try
            {
                return await Post<Coupon>(CouponsPath, request, null, token).ConfigureAwait(false);
            }
            catch (ServiceException e) when (e.Error == nameof(ErrorType.DocumentAlreadyExistsException))
            {
                _logger.Write(LogLevel.Warning, _pluginConfiguration.IsDebug,
                    "[{class}.{method}] Coupon {number} exists already, reading it back",
                    nameof(ClientCouponService), nameof(SendCoupon), request.Number);
                return await GetCoupon(request.Number, token).ConfigureAwait(false);
            }
        }

        public Task<Coupon> UseCoupon(Guid couponId, IReadOnlyList<UpdateCouponRequest> request, CancellationToken token = default)
            => Post<Coupon>($"{CouponsPath}/{couponId}/usage", request, couponId, token);

        public Task<Coupon> RefundCoupon(Guid couponId, IReadOnlyList<RefundCouponRequest> request, CancellationToken token = default)
            => Post<Coupon>($"{CouponsPath}/{couponId}/refund", request, couponId, token);

        /// <summary>
        /// Coupons that can still be redeemed; the others are looked up one by one when scanned.
        /// </summary>
        public Task<ICollection<Coupon>> GetCoupons(CancellationToken token = default)
            => GetAll<Coupon, CouponFilters>(CouponSearchPath,
                new CouponFilters { Status = new[] { CouponStatus.Issued, CouponStatus.PartiallyRedeemed } }, token);

        public async Task<Coupon> GetCoupon(string? couponNumber, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(couponNumber))
                throw new EntityNotFoundException(couponNumber ?? string.Empty, typeof(Coupon));

            var page = await Post<PaginationResponse<Coupon>>(CouponSearchPath,
                new PaginationRequest<CouponFilters> { Page = 1, PerPage = PerPage, Filter = new CouponFilters { Number = couponNumber } },
                null, token).ConfigureAwait(false);

            return page?.Items?.FirstOrDefault(x => string.Equals(x.Number, couponNumber, StringComparison.OrdinalIgnoreCase))
                   ?? throw new EntityNotFoundException(couponNumber, typeof(Coupon));
        }

        /// <summary>
        /// Every campaign, active or not: callers check IsActive themselves.
        /// </summary>
        public Task<ICollection<MarketingCampaign>> GetMarketingCampaigns(CancellationToken token = default)
            => GetAll<MarketingCampaign, MarketingCampingFilters>(CampaignSearchPath, new MarketingCampingFilters(), token);

        /// <summary>
        /// Reads page after page (from 1) until a page holds fewer than PerPage items.
        /// </summary>
        private async Task<ICollection<T>> GetAll<T, TFilter>(string path, TFilter filter, CancellationToken token)
        {
            var result = new List<T>();
            for (var page = 1;; page++)
            {
                var response = await Post<PaginationResponse<T>>(path,
                    new PaginationRequest<TFilter> { Page = page, PerPage = PerPage, Filter = filter },
                    null, token).ConfigureAwait(false);
                var items = response?.Items ?? Array.Empty<T>();
                result.AddRange(items);
                if (items.Count < PerPage)
                    return result;
            }
        }

        /// <summary>
        /// Posts body as JSON and reads the answer as T. A 404 for a call about a coupon
        /// (couponId given) is EntityNotFoundException; any other failure is ServiceException.
        /// </summary>
        private async Task<T> Post<T>(string path, object body, Guid? couponId, CancellationToken token)
        {
            var url = StringHelper.FormatePath(_pluginConfiguration.HostName, path);
            using (var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))
            using (var response = await _httpClient.PostAsync(url, content, token).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<T>(text);

                if (response.StatusCode == HttpStatusCode.NotFound && couponId.HasValue)
                    throw new EntityNotFoundException(couponId.Value, typeof(Coupon));

                ServiceError? error = null;
                try { error = JsonConvert.DeserializeObject<ServiceError>(text); }
                catch (JsonException) { }

                throw new ServiceException(error?.Error,
                    $"POST {url} answered {(int) response.StatusCode} {response.ReasonPhrase}: {error?.Message ?? text}");
            }
        }

        public void Dispose()
        {
            _configurationSubscription.Dispose();
            _httpClient.Dispose();
        }

        /// <summary>
        /// The service's error body.
        /// </summary>
        private class ServiceError
        {
            [JsonProperty("error")] public string? Error { get; set; }
            [JsonProperty("message")] public string? Message { get; set; }
        }

        /// <summary>
        /// A failed call, with the error type the service named (null when it named none).
        /// </summary>
        private class ServiceException : HttpRequestException
        {
            public ServiceException(string? error, string message) : base(message) => Error = error;

            public string? Error { get; }
        }
    }
}
