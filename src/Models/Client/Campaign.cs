using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Кампания в запросе на создание купона
    /// </summary>
    public class Campaign
    {
        /// <summary>
        /// Идентификатор маркетинговой компании
        /// </summary>
        [JsonProperty("action_id")]
        public Guid ActionId { get; set; }

        /// <summary>
        /// Количество доступных использований
        /// </summary>
        [JsonProperty("available_count")]
        public int AvailableCount { get; set; }
    }
}
