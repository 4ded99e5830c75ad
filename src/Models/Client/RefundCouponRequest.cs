using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Body of a coupon refund: which campaign, terminal and order the usage belonged to, and how
    /// many activations to return.
    /// </summary>
    public class RefundCouponRequest
    {
        /// <summary>
        /// Идентификатор маркетинговой компании
        /// </summary>
        [JsonProperty("marketing_campaign_id")]
        public Guid MarketingCampaignId { get; set; }

        /// <summary>
        /// Идентификатор точки продаж, на которой был активирован купон
        /// </summary>
        [JsonProperty("usage_terminal_id")]
        public Guid UsageTerminalId { get; set; }

        /// <summary>
        /// Номер (id) заказа, в котором производилась активация купона
        /// </summary>
        [JsonProperty("usage_order_number")]
        public string UsageOrderNumber { get; set; }

        /// <summary>
        /// Количество которое должно уйти с баланса
        /// </summary>
        [JsonProperty("usage_count")]
        public int UsageCount { get; set; }
    }
}
