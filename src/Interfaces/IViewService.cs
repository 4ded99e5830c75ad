using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Interfaces;

/// <summary>
/// Окна плагина
/// </summary>
public interface IViewService
{
    /// <summary>
    /// Окно сканирования купона; возвращает введённый код или null при отмене
    /// </summary>
    string ShowScanWindow();

    /// <summary>
    /// Окно выбора блюд по купону; отмена бросает CancelOperationException
    /// </summary>
    AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order,
        ICredentials credentials, IReadOnlyList<CouponDetail> couponDetails, Coupon coupon);

    /// <summary>
    /// Окно ошибки
    /// </summary>
    void ShowErrorWindow(string message);

    /// <summary>
    /// Окно предупреждения: заказ приведён к блюдам, выбранным по купону
    /// </summary>
    void ShowAttentionWindow();

    /// <summary>
    /// Окно настроек плагина
    /// </summary>
    void ShowConfigurationWindow();
}
