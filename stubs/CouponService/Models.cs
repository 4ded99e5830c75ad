/*
 * Stand-in for the central coupon service: the JSON shapes it exchanges with the plugin's client
 * (same field names as the plugin's models), written here so the stand-in needs nothing from src/.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CouponService
{
    /// <summary>Coupon status, serialized as its name ("Issued", "Redeemed", ...).</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CouponStatus { New, Redeemed, PartiallyRedeemed, Issued, Expired }

    /// <summary>A coupon as the service returns it.</summary>
    public class Coupon
    {
        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("number")] public string Number { get; set; }
        [JsonProperty("status")] public CouponStatus Status { get; set; }
        [JsonProperty("issued_order_number")] public string IssuedOrderNumber { get; set; }
        [JsonProperty("issued_terminal_id")] public Guid IssuedTerminalId { get; set; }
        [JsonProperty("campaigns")] public List<CouponCampaign> Campaigns { get; set; } = new List<CouponCampaign>();
        [JsonProperty("create_at")] public DateTimeOffset CreateAt { get; set; }

        /// <summary>A deep copy, so callers never hold the stored instance.</summary>
        public Coupon Clone() => JsonConvert.DeserializeObject<Coupon>(JsonConvert.SerializeObject(this));
    }

    /// <summary>One campaign of a coupon: its allowance and what has been used of it.</summary>
    public class CouponCampaign
    {
        [JsonProperty("marketing_campaign_id")] public Guid MarketingCampaignId { get; set; }
        [JsonProperty("available_usages")] public int AvailableUsages { get; set; }
        [JsonProperty("usage_count")] public int UsageCount { get; set; }
    }

    /// <summary>Body of POST api/coupons.</summary>
    internal class CreateCouponRequest
    {
        [JsonProperty("number")] public string Number { get; set; }
        [JsonProperty("issued_order_number")] public string IssuedOrderNumber { get; set; }
        [JsonProperty("issued_terminal_id")] public Guid IssuedTerminalId { get; set; }
        [JsonProperty("campaigns")] public List<RequestedCampaign> Campaigns { get; set; }
        [JsonProperty("create_at")] public DateTimeOffset? CreateAt { get; set; }
    }

    internal class RequestedCampaign
    {
        [JsonProperty("action_id")] public Guid ActionId { get; set; }
        [JsonProperty("available_count")] public int AvailableCount { get; set; }
    }

    /// <summary>One line of a usage or refund body (a JSON array of these); terminal and order are not kept.</summary>
    internal class UsageRequest
    {
        [JsonProperty("marketing_campaign_id")] public Guid MarketingCampaignId { get; set; }
        [JsonProperty("usage_count")] public int UsageCount { get; set; }
    }

    /// <summary>Body of the search routes; the filter differs per route, so it stays a JObject.</summary>
    internal class PageRequest
    {
        [JsonProperty("page")] public int Page { get; set; } = 1;
        [JsonProperty("per_page")] public int PerPage { get; set; } = 100;
        [JsonProperty("filter")] public JObject Filter { get; set; }
    }

    /// <summary>A failure answered as {"error": type, "message": text} with an HTTP status.</summary>
    internal class ServiceError : Exception
    {
        public ServiceError(int statusCode, string type, string message) : base(message)
        {
            StatusCode = statusCode;
            Type = type;
        }

        public int StatusCode { get; }
        public string Type { get; }
    }
}
