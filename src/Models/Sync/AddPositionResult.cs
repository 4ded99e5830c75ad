using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Sync
{
    /// <summary>
    /// Блюда, выбранные по купону; хранится в заказе под ключом CouponExtData.
    /// </summary>
    public class AddPositionResult
    {
        /// <summary>
        /// Номер купона
        /// </summary>
        [JsonProperty("coupon_number")]
        public string CouponNumber { get; set; }

        /// <summary>
        /// Названия добавленных блюд
        /// </summary>
        [JsonProperty("product_name")]
        public List<string> ProductName { get; set; } = new List<string>();

        /// <summary>
        /// Выбранные блюда
        /// </summary>
        [JsonProperty("entities")]
        public List<Position> Entities { get; set; } = new List<Position>();

        /// <summary>
        /// Общее выбранное количество
        /// </summary>
        [JsonProperty("usage_amount")]
        public int UsageAmount { get; set; }
    }
}
