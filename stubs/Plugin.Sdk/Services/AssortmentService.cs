/*
 * Stand-in for the maker's SDK: product lookup by article number over the host's products.
 */
using System;
using System.Linq;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;

namespace Plugin.Sdk.Services;

/// <summary>Looks products up among the host's products.</summary>
public sealed class AssortmentService : IAssortmentService
{
    private readonly IOperationService _operationService;

    /// <summary>Creates the service over the host's operation service.</summary>
    public AssortmentService(IOperationService operationService) =>
        _operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));

    /// <inheritdoc />
    public IProduct GetProductByNumber(string number)
    {
        if (string.IsNullOrEmpty(number)) return null;
        return _operationService.GetAllProducts().FirstOrDefault(p => string.Equals(p.Number, number, StringComparison.Ordinal));
    }
}
