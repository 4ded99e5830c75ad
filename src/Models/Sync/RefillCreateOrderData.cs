using Newtonsoft.Json;

namespace Plugin.App.Models.Sync
{
    /// <summary>
    /// Данные выданного в заказе купона (refill_data)
    /// </summary>
    public class RefillCreateOrderData
    {
        /// <summary>
        /// Номер купона
        /// </summary>
        [JsonProperty("coupon")]
        public string Coupon { get; set; }

        /// <summary>
        /// Количество блюд, доступных по купону
        /// </summary>
        [JsonProperty("items_qty")]
        public int ItemsQty { get; set; }
    }
}
