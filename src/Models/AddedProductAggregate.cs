using System;
using System.Collections.Generic;
using Plugin.App.Models.Sync;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Models
{
    /// <summary>
    /// Всё, что нужно окну выбора блюд по купону, и обратные вызовы для его итога.
    /// </summary>
    public class AddedProductAggregate
    {
        /// <summary>
        /// Заказ
        /// </summary>
        public IOrder Order { get; set; }

        /// <summary>
        /// Кампании купона с блюдами
        /// </summary>
        public IReadOnlyList<CouponDetail> CouponDetailList { get; set; }

        /// <summary>
        /// Итог выбора
        /// </summary>
        public Action<AddPositionResult> Result { get; set; }

        /// <summary>
        /// Ошибка или отмена
        /// </summary>
        public Action<Exception> OnError { get; set; }
    }
}
