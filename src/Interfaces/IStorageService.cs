using System;
using LiteDB;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces;

/// <summary>
/// Локальное хранилище купонов, кампаний и очереди повторной отправки
/// </summary>
public interface IStorageService
{
    /// <summary>
    /// Купоны
    /// </summary>
    ILiteCollection<Coupon> Coupons { get; }

    /// <summary>
    /// Маркетинговые кампании
    /// </summary>
    ILiteCollection<MarketingCampaign> Campaigns { get; }

    /// <summary>
    /// Купоны, ожидающие отправки
    /// </summary>
    ILiteCollection<CouponCreate> CouponCreates { get; }

    /// <summary>
    /// Очередь повторной отправки
    /// </summary>
    ILiteCollection<QueueItem> Queue { get; }

    /// <summary>
    /// Поставить запрос в очередь повторной отправки
    /// </summary>
    QueueItem Enqueue<T>(T request, Guid couponId, QueueType type);
}
