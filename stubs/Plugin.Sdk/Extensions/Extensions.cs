/*
 * Stand-in for the maker's SDK: small extensions (logger without error tracking, time spans from
 * numbers, JSON conversion).
 */
using System;
using Newtonsoft.Json;
using Serilog;

namespace Plugin.Sdk.Extensions;

/// <summary>Logger extensions.</summary>
public static class LoggerExtensions
{
    /// <summary>Name of the property that tells sinks not to send the event to error tracking.</summary>
    public const string WithoutSentryProperty = "WithoutSentry";

    /// <summary>A logger whose events are marked so error tracking skips them.</summary>
    public static ILogger WithoutSentry(this ILogger logger) =>
        (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(WithoutSentryProperty, true);
}

/// <summary>Time span extensions.</summary>
public static class TimeSpanExtensions
{
    /// <summary>This many seconds.</summary>
    public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);

    /// <summary>This many minutes.</summary>
    public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);
}

/// <summary>JSON extensions (Newtonsoft).</summary>
public static class JsonExtensions
{
    /// <summary>The object as JSON.</summary>
    public static string ToJson(this object value, Formatting formatting = Formatting.Indented) =>
        JsonConvert.SerializeObject(value, formatting);

    /// <summary>The object read from JSON.</summary>
    public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
}
