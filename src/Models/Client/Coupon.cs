using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Купон
    /// </summary>
    public class Coupon
    {
        /// <summary>
        /// Уникальный идентификатор купона.
        /// </summary>
        [JsonProperty("id")] public Guid Id { get; set; }

        /// <summary>
        /// Номер купона.
        /// </summary>
        [JsonProperty("number")] public string Number { get; set; }

        /// <summary>
        /// Статус купона.
        /// </summary>
        [JsonProperty("status")] public CouponStatus Status { get; set; }

        /// <summary>
        /// Номер (id) заказа, в котором был выдан купон.
        /// </summary>
        [JsonProperty("issued_order_number")] public string? IssuedOrderNumber { get; set; }

        /// <summary>
        /// Идентификатор терминала, на котором был выдан купон.
        /// </summary>
        [JsonProperty("issued_terminal_id")] public Guid IssuedTerminalId { get; set; }

        /// <summary>
        /// Маркетинговые кампании купона и их остатки.
        /// </summary>
        [JsonProperty("campaigns")] public ICollection<CouponCampaign> Campaigns { get; set; } = new List<CouponCampaign>();

        /// <summary>
        /// Дата и время создания купона.
        /// </summary>
        [JsonProperty("create_at")] public DateTimeOffset CreateAt { get; set; }

        /// <summary>
        /// Применить использование к кампании купона: счётчик растёт, статус становится частично
        /// или полностью выкупленным.
        /// </summary>
        /// <param name="usage">Использование купона</param>
        public void Usage(UpdateCouponRequest usage)
        {
            var campaign = Campaigns.FirstOrDefault(x => x.MarketingCampaignId == usage.MarketingCampaignId);
            if (campaign == null)
                return;

            campaign.UsageCount += usage.UsageCount;
            Status = Campaigns.All(x => x.UsageCount >= x.AvailableUsages)
                ? CouponStatus.Redeemed
                : CouponStatus.PartiallyRedeemed;
        }
    }
}
