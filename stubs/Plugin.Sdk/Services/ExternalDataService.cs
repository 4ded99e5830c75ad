/*
 * Stand-in for the maker's SDK: values stored on orders, read from the host and written through
 * an edit session of the host's operation service.
 */
using System;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.Sdk.Services;

/// <summary>Order external data over the host's operation service.</summary>
public sealed class ExternalDataService : IExternalDataService
{
    private readonly IOperationService _operationService;

    /// <summary>Creates the service with the default operation service and, optionally, default credentials for writes.</summary>
    public ExternalDataService(IOperationService operationService, ICredentials credentials = null)
    {
        _operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));
        DefaultCredentials = credentials;
    }

    /// <summary>Credentials used for writes whose options give none.</summary>
    public ICredentials DefaultCredentials { get; set; }

    /// <inheritdoc />
    public string TryGetOrderExternalData(string key, IOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        return _operationService.TryGetOrderExternalData(order, key);
    }

    /// <inheritdoc />
    public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        var operationService = options?.OperationService ?? _operationService;
        var session = operationService.CreateEditSession();
        session.AddOrderExternalData(key, value, options?.IsPublic ?? false,
            operationService.TryGetOrderById(order.Id) ?? order);
        var credentials = options?.Credentials ?? DefaultCredentials
                          ?? throw new InvalidOperationException("No credentials to write order external data with.");
        operationService.SubmitChanges(session, credentials);
    }
}
