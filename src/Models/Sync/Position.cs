using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Sync
{
    /// <summary>
    /// Блюдо, выбранное по кампании купона
    /// </summary>
    public class Position
    {
        /// <summary>
        /// Идентификатор маркетинговой компании
        /// </summary>
        [JsonProperty("marketing_campaign_id")]
        public Guid MarketingCampaignId { get; set; }

        /// <summary>
        /// Выбранное количество
        /// </summary>
        [JsonProperty("selected_count")]
        public int SelectedCount { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Артикул
        /// </summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }
    }
}
