using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Купоны и маркетинговые кампании, синхронизированные с сервисом купонов
/// </summary>
public interface ISyncService : IDisposable
{
    /// <summary>
    /// Известные купоны
    /// </summary>
    ReadOnlyObservableCollection<Coupon> Coupons { get; }

    /// <summary>
    /// Маркетинговые кампании
    /// </summary>
    ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns { get; }

    /// <summary>
    /// Купоны, применённые в открытых заказах
    /// </summary>
    ReadOnlyObservableCollection<Coupon> UsingCoupons { get; }

    /// <summary>
    /// Купоны, созданные в заказах и ожидающие отправки
    /// </summary>
    ReadOnlyObservableCollection<CouponCreate> NewCoupons { get; }

    /// <summary>
    /// Загрузить данные и начать синхронизацию
    /// </summary>
    void Start();

    /// <summary>
    /// Поставить купон заказа в ожидание отправки
    /// </summary>
    void AddNewCoupon(CouponCreate coupon);

    /// <summary>
    /// Отправить купон закрытого заказа
    /// </summary>
    void SendNewCoupon(IOrder order);

    /// <summary>
    /// Найти купон по номеру
    /// </summary>
    Coupon GetCoupon(string couponNumber);

    /// <summary>
    /// Создать купон по кампаниям и вернуть его номер
    /// </summary>
    string CreateCoupon(IOrder order, Guid[] marketingCampaignId);

    /// <summary>
    /// Погасить купон блюдами заказа
    /// </summary>
    void UpdateCoupon(Guid couponId, IOrder order, IReadOnlyList<Position> positions);

    /// <summary>
    /// Вернуть погашение купона в заказе
    /// </summary>
    void RefundCoupon(Coupon coupon, IOrder order);

    /// <summary>
    /// Отметить купон как применённый в заказе
    /// </summary>
    void UsingCoupon(Coupon coupon, IOrder order);

    /// <summary>
    /// Снять отметку о применении купона
    /// </summary>
    void UnUsingCoupon(Coupon coupon, IOrder order);
}
