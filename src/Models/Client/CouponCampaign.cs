using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Маркетинговая кампания купона: сколько использований доступно и сколько уже сделано.
    /// </summary>
    public class CouponCampaign
    {
        /// <summary>
        /// Идентификатор маркетинговой компании
        /// </summary>
        [JsonProperty("marketing_campaign_id")]
        public Guid MarketingCampaignId { get; set; }

        /// <summary>
        /// Количество доступных использований
        /// </summary>
        [JsonProperty("available_usages")]
        public int AvailableUsages { get; set; }

        /// <summary>
        /// Количество сделанных использований
        /// </summary>
        [JsonProperty("usage_count")]
        public int UsageCount { get; set; }
    }
}
