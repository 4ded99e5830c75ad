/*
 * Stand-in for the host's API: how a plugin created by the host reaches the host's services. The
 * host fills this before it creates the plugin's start class; the plugin only reads it.
 */
using System;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api;

/// <summary>
/// The host's services and settings, set by the host before the plugin is created.
/// </summary>
public static class PluginContext
{
    /// <summary>The host's operation service.</summary>
    public static IOperationService Operations { get; internal set; }

    /// <summary>The host's notification service.</summary>
    public static INotificationService Notifications { get; internal set; }

    /// <summary>Folder that holds the plugin's configuration files.</summary>
    public static string ConfigurationFolder { get; internal set; }

    /// <summary>Folder where the plugin may keep its data (storage, logs).</summary>
    public static string DataFolder { get; internal set; }

    /// <summary>Credentials of the user with this PIN (throws for an unknown PIN).</summary>
    public static ICredentials GetCredentials(string pin) =>
        (Operations ?? throw new InvalidOperationException("The host has not set the plugin context."))
        .GetCredentials(pin);
}

/// <summary>
/// Marks the plugin's start class; the host creates it with a parameterless constructor and
/// disposes it when the plugin is unloaded.
/// </summary>
public interface IFrontPlugin : IDisposable
{
}
