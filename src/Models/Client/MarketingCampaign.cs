using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Маркетинговая компания
    /// </summary>
    public class MarketingCampaign
    {
        /// <summary>
        /// Уникальный идентификатор маркетинговой компании.
        /// </summary>
        [JsonProperty("id")] public Guid Id { get; set; }

        /// <summary>
        /// Имя.
        /// </summary>
        [JsonProperty("name")] public string? Name { get; set; }

        /// <summary>
        /// Описание.
        /// Сообщение, которое печатается на чеке.
        /// </summary>
        [JsonProperty("description")] public string? Description { get; set; }

        /// <summary>
        /// Идентификатор организации
        /// </summary>
        [JsonProperty("organization_id")] public Guid OrganizationId { get; set; }

        /// <summary>
        /// Список точек продаж, на которых будет работать маркетинговая компания
        /// </summary>
        [JsonProperty("sale_points")] public ICollection<Guid>? SalePoints { get; set; }

        /// <summary>
        /// Список терминальных групп, на которых будет работать маркетинговая компания
        /// </summary>
        [JsonProperty("terminal_groups")] public ICollection<Guid>? TerminalGroups { get; set; }

        /// <summary>
        /// Флаг активности маркетинговой компании.
        /// </summary>
        [JsonProperty("is_active")] public bool IsActive { get; set; }

        /// <summary>
        /// Количество возможных активаций купона.
        /// </summary>
        [JsonProperty("available_usage_amount")]
        public int AvailableUsageAmount { get; set; }

        /// <summary>
        /// Позиции-триггеры и необходимое количество каждой из них.
        /// </summary>
        [JsonProperty("trigger_position")]
        public Dictionary<string, int> TriggerPosition { get; set; }

        /// <summary>
        /// Позиции, на которые погашается купон.
        /// </summary>
        [JsonProperty("redeem_position")]
        public ICollection<string> RedeemPosition { get; set; }

        /// <summary>
        /// Дата и время первого создания операции.
        /// </summary>
        [JsonProperty("create_at")]
        public DateTimeOffset CreateAt { get; set; }

        /// <summary>
        /// Дата и время последнего изменения операции
        /// </summary>
        [JsonProperty("update_at")]
        public DateTimeOffset? UpdateAt { get; set; }
    }
}
