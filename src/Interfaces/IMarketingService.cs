/*
 * Order-side coupon operations used by the screen handlers. Scanner input enters through
 * ProcessScannerResult, either as raw text from the scan window or as cpn:: plus a stored coupon
 * number. On the way to payment, CreateCoupon and then NormalizeOrder are called for the same
 * order. The two GetMarketingCampaign overloads resolve campaigns from a scanned code or from
 * coupons already in an order. The remaining members cover fiscal cheque data, position lists,
 * redemption and refund, and implementations are disposable.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Сервис скидок по купонам
/// </summary>
public interface IMarketingService : IDisposable
{
    /// <summary>
    /// Получить маркетинговые компании по штрих
    /// </summary>
    /// <param name="scanResult">Код с купоном</param>
    IReadOnlyList<MarketingCampaign> GetMarketingCampaign(string scanResult);

    /// <summary>
    /// Получить скидки по маркетинговой компании и купонам из заказа
    /// </summary>
    /// <param name="order">Заказ</param>
    IReadOnlyList<MarketingCampaign> GetMarketingCampaign(IOrder order);

    /// <summary>
    /// Получить данные для фис чека по купонам
    /// </summary>
    /// <param name="order">Заказ</param>
    /// <param name="marketingCampaignId">Иденетификаторы кампаний</param>
    XElement GetCouponChequeData(IOrder order, Guid[] marketingCampaignId);

    /// <summary>
    /// Загрузить список позиций по выбранной акции
    /// </summary>
    CouponDetail GetPositionList(CouponCampaign campaign);

    /// <summary>
    /// Использование купона
    /// </summary>
    bool UsageCoupon(IOrder order);

    /// <summary>
    /// Возврат купона в заказе
    /// </summary>
    void RefundCoupon(string couponNumber, IOrder order);

    /// <summary>
    /// Обработка кода со штрих-сканера
    /// </summary>
    /// <param name="scanValue">Код купона со штрих-сканера</param>
    /// <param name="order">Заказ</param>
    /// <param name="os">Операции с заказом</param>
    bool ProcessScannerResult(string scanValue, IOrder order, IOperationService os = null);

    /// <summary>
    /// Создание купона
    /// </summary>
    /// <param name="order">Заказ</param>
    /// <param name="operationService">Операции с заказом</param>
    void CreateCoupon(IOrder order, IOperationService operationService);
    /// <summary>
    /// Called right after CreateCoupon with the order re-read by its Id, so it works on the state
    /// that coupon creation left.
    /// </summary>
    void NormalizeOrder(IOrder order, IOperationService operationService);
}
