using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Plugin.App.Enums;

/// <summary>
/// Статус купона
/// </summary>
[JsonConverter(typeof(StringEnumConverter), false)]
public enum CouponStatus
{
    /// <summary>
    /// Нет статуса
    /// </summary>
    [EnumMember(Value = "None")]
    None = -1,

    /// <summary>
    /// Новый
    /// </summary>
    [EnumMember(Value = "New")]
    New = 0,

    /// <summary>
    /// Полностью выкуплен
    /// </summary>
    [EnumMember(Value = "Redeemed")]
    Redeemed = 1,

    /// <summary>
    /// Частично выкуплен
    /// </summary>
    [EnumMember(Value = "PartiallyRedeemed")]
    PartiallyRedeemed = 2,

    /// <summary>
    /// Выдан
    /// </summary>
    [EnumMember(Value = "Issued")]
    Issued = 3,

    /// <summary>
    /// Просрочен
    /// </summary>
    [EnumMember(Value = "Expired")]
    Expired = 4,
}
