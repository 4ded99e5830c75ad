/*
 * Stand-in for the host's API: a small helper over orders.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Extensions;

/// <summary>Helpers over orders.</summary>
public static class OrderExtensions
{
    /// <summary>Items of the order that are not deleted.</summary>
    public static IEnumerable<IOrderRootItem> GetActiveItems(this IOrder order) =>
        order.Items.Where(x => !x.Deleted);
}
