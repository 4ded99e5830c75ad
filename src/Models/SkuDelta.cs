namespace Plugin.App.Models
{
    /// <summary>
    /// Расхождение количества артикула в заказе с выбранным
    /// </summary>
    public record SkuDelta
    {
        /// <summary>
        /// Артикул
        /// </summary>
        public string Sku { get; set; }

        /// <summary>
        /// Нужное количество
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// Величина расхождения
        /// </summary>
        public int Delta { get; set; }

        /// <summary>
        /// Направление расхождения
        /// </summary>
        public SkuChangeType Type { get; set; }
    }

    /// <summary>
    /// Направление расхождения
    /// </summary>
    public enum SkuChangeType
    {
        /// <summary>
        /// Не хватает в заказе
        /// </summary>
        Add,

        /// <summary>
        /// Лишнее в заказе
        /// </summary>
        Remove
    }
}
