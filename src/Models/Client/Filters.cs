using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Фильтры
    /// </summary>
    public record Filters
    {
        /// <summary>
        /// Активен/Не активен.
        /// </summary>
        [JsonProperty("isActive")] public bool? IsActive { get; set; }

        /// <summary>
        /// Показывать удаленные.
        /// </summary>
        [JsonProperty("show_deleted")] public bool? ShowDeleted { get; set; } = false;
    }

    /// <summary>
    /// Фильтр для поиска купона
    /// </summary>
    public record CouponFilters : Filters
    {
        /// <summary>
        /// Номер купона для поиска
        /// </summary>
        [JsonProperty("number")] public string? Number { get; set; }

        /// <summary>
        /// Номер (id) заказа для поиска
        /// </summary>
        [JsonProperty("order_number")] public string? OrderNumber { get; set; }

        /// <summary>
        /// Имя маркетинговой компании для поиска
        /// </summary>
        [JsonProperty("marketing_campaign_name")]
        public string? MarketingCampaignName { get; set; }

        /// <summary>
        /// Статус купона
        /// </summary>
        [JsonProperty("status")] public Enums.CouponStatus[]? Status { get; set; }
    }

    /// <summary>
    /// Фильтр для поиска маркетинговых компаний
    /// </summary>
    public record MarketingCampingFilters : Filters
    {
        /// <summary>
        /// Имя маркетинговой компании для поиска
        /// </summary>
        [JsonProperty("name")] public string? Name { get; set; }
    }
}
