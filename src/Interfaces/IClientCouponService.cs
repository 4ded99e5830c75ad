/*
 * Asynchronous contract for the remote coupon service: issuing, redeeming and refunding coupons,
 * and loading coupons and marketing campaigns, with each call accepting an optional
 * CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces;

/// <summary>
/// UseCoupon and RefundCoupon address a coupon by its Guid with a list of per-line requests and
/// return the resulting Coupon, while GetCoupon looks one up by a nullable number.
/// </summary>
public interface IClientCouponService
{
    /// <summary>
    /// Отправить купон.
    /// </summary>
    Task<Coupon> SendCoupon(CreateCouponRequest request, CancellationToken token = default);

    /// <summary>
    /// Использовать купон.
    /// </summary>
    Task<Coupon> UseCoupon(Guid couponId, IReadOnlyList<UpdateCouponRequest> request, CancellationToken token = default);

    /// <summary>
    /// Вернуть купон.
    /// </summary>
    Task<Coupon> RefundCoupon(Guid couponId, IReadOnlyList<RefundCouponRequest> request, CancellationToken token = default);

    /// <summary>
    /// Загрузить купоны.
    /// </summary>
    Task<ICollection<Coupon>> GetCoupons(CancellationToken token = default);

    /// <summary>
    /// Загрузить один купон.
    /// </summary>
    Task<Coupon> GetCoupon(string? couponNumber, CancellationToken token = default);
    
    /// <summary>
    /// Загрузить маркетинговые кампании.
    /// </summary>
    Task<ICollection<MarketingCampaign>> GetMarketingCampaigns(CancellationToken token = default);
}
