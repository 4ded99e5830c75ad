using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Body of a coupon creation: the number made on the terminal, where it was issued, and the
    /// campaigns with the count each grants.
    /// </summary>
    public class CreateCouponRequest
    {
        /// <summary>
        /// Номер купона
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Номер (id) заказа, в котором выдан купон
        /// </summary>
        [JsonProperty("issued_order_number")]
        public string IssuedOrderNumber { get; set; }

        /// <summary>
        /// Идентификатор терминала, на котором выдан купон
        /// </summary>
        [JsonProperty("issued_terminal_id")]
        public Guid IssuedTerminalId { get; set; }

        /// <summary>
        /// Маркетинговые кампании купона
        /// </summary>
        [JsonProperty("campaigns")]
        public List<Campaign> Campaigns { get; set; }

        /// <summary>
        /// Дата и время создания купона
        /// </summary>
        [JsonProperty("create_at")]
        public DateTime CreateAt { get; set; }
    }
}
