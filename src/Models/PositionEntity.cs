using System;
using Newtonsoft.Json;
using ReactiveUI;

namespace Plugin.App.Models
{
    /// <summary>
    /// Блюдо, которое можно получить по купону
    /// </summary>
    public class PositionEntity : ReactiveObject
    {
        private bool _isSelected;
        private int _selectedCount;

        /// <summary>
        /// Идентификатор продукта
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Артикул
        /// </summary>
        public string Sku { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Выбрано
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        /// <summary>
        /// Выбранное количество
        /// </summary>
        public int SelectedCount
        {
            get => _selectedCount;
            set => this.RaiseAndSetIfChanged(ref _selectedCount, value);
        }

        /// <summary>
        /// Купон, к которому относится блюдо
        /// </summary>
        [JsonIgnore]
        public CouponDetail ParentCoupon { get; set; }
    }
}
