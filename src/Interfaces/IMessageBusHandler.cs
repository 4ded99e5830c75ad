using System;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces;

/// <summary>
/// MessageBus for websocket-client binding.
/// </summary>
public interface IMessageBusHandler
{
    /// <summary>
    /// Handle <see cref="Coupon"/> event.
    /// </summary>
    IObservable<MessageEvent<Coupon>> CouponHandle { get; }

    /// <summary>
    /// Handle <see cref="MarketingCampaign"/> event.
    /// </summary>
    IObservable<MessageEvent<MarketingCampaign>> MarketingCampaignHandle { get; }

    /// <summary>
    /// Start listening.
    /// </summary>
    void Start();

    /// <summary>
    /// Stop listening.
    /// </summary>
    void Stop();
}
