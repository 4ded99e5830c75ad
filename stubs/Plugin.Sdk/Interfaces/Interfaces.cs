/*
 * Stand-in for the maker's SDK: the service interfaces the plugin uses (event handler marker,
 * order external data, assortment lookup, fixed constants).
 */
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces;

/// <summary>Marks a class that handles host events.</summary>
public interface IEventsHandler
{
}

/// <summary>Reads and writes values stored on orders.</summary>
public interface IExternalDataService
{
    /// <summary>The value stored on the order under this key, or null.</summary>
    string TryGetOrderExternalData(string key, IOrder order);

    /// <summary>Stores a value on the order under this key (private unless the options say public).</summary>
    void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null);
}

/// <summary>Looks up the host's products.</summary>
public interface IAssortmentService
{
    /// <summary>The product with this article number, or null.</summary>
    IProduct GetProductByNumber(string number);
}

/// <summary>Fixed values a plugin hands to the SDK.</summary>
public interface IGeneralConstantsService
{
    /// <summary>Error tracking address.</summary>
    string SentryDsn { get; }

    /// <summary>Release channel.</summary>
    string ReleaseType { get; }

    /// <summary>Connection check interval, in seconds.</summary>
    int ConectionInterval { get; }

    /// <summary>License module id.</summary>
    int PluginLicenseModuleId { get; }

    /// <summary>Plugin version.</summary>
    string ReleaseVersion { get; }

    /// <summary>Component key.</summary>
    string ComponentKey { get; }

    /// <summary>Component token.</summary>
    string ComponentToken { get; }

    /// <summary>Whether the SDK's own message bus connection is used.</summary>
    bool MqConnection { get; }
}
