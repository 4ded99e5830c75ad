using Newtonsoft.Json;

namespace Plugin.App.Models.Sync
{
    /// <summary>
    /// Данные погашения купона в заказе (refill_data)
    /// </summary>
    public class RefillUsageOrderData
    {
        /// <summary>
        /// Номер купона
        /// </summary>
        [JsonProperty("coupon")]
        public string Coupon { get; set; }

        /// <summary>
        /// Количество блюд, полученных по купону
        /// </summary>
        [JsonProperty("items_qty")]
        public int ItemsQty { get; set; }
    }
}
