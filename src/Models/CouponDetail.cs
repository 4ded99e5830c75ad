using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;

namespace Plugin.App.Models
{
    /// <summary>
    /// Кампания купона с блюдами, которые можно выбрать, не более остатка AvailableCount - UsingCount.
    /// </summary>
    public class CouponDetail : ReactiveObject
    {
        private string _description;
        private int _selectedCount;
        private bool _canAdd;

        /// <summary>
        /// Идентификатор маркетинговой компании
        /// </summary>
        public Guid MarketingCampaignId { get; set; }

        /// <summary>
        /// Имя маркетинговой компании
        /// </summary>
        public string MarketingCampaignName { get; set; }

        /// <summary>
        /// Количество доступных использований
        /// </summary>
        public int AvailableCount { get; set; }

        /// <summary>
        /// Количество сделанных использований
        /// </summary>
        public int UsingCount { get; set; }

        /// <summary>
        /// Описание для окна выбора
        /// </summary>
        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }

        /// <summary>
        /// Блюда кампании
        /// </summary>
        public List<PositionEntity> PositionList { get; } = new List<PositionEntity>();

        /// <summary>
        /// Сколько ещё можно выбрать по купону
        /// </summary>
        public int RemainingCount => AvailableCount - UsingCount;

        /// <summary>
        /// Сколько выбрано по всем блюдам кампании
        /// </summary>
        public int SelectedCount
        {
            get => _selectedCount;
            private set => this.RaiseAndSetIfChanged(ref _selectedCount, value);
        }

        /// <summary>
        /// Можно ли выбрать ещё одно блюдо
        /// </summary>
        public bool CanAdd
        {
            get => _canAdd;
            private set => this.RaiseAndSetIfChanged(ref _canAdd, value);
        }

        /// <summary>
        /// Пересчитать выбранное количество и возможность добавить ещё
        /// </summary>
        public void UpdateCanSelect()
        {
            SelectedCount = PositionList.Sum(x => x.SelectedCount);
            CanAdd = SelectedCount < RemainingCount;
        }
    }
}
