/*
 * Reads an order's live items through two queries. GetPositionList sums the amounts for each
 * product article number and floors each sum to an int. Find maps a product id to the last
 * matching item. Both skip deleted items, and both represent a compound item by the product of its
 * primary component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions;

/// <summary>
/// Методы расширения для <see cref="IOrder"/>
/// </summary>
public static class OrderExtension
{
    /// <summary>
    /// Количество каждого артикула в заказе
    /// </summary>
    /// <param name="order">Заказ</param>
    /// <returns>Словарь Артикул-Количество</returns>
    public static Dictionary<string, int> GetPositionList(this IOrder order) =>
        order.Items
            .Where(x => !x.Deleted)
            .SelectMany(GetPosition)
            .Where(x => x.Number != null)
            .GroupBy(x => x.Number)
            .ToDictionary(g => g.Key, g => (int)decimal.Floor(g.Sum(x => x.Amount)));

    /// <summary>
    /// Получить элемент заказа
    /// </summary>
    /// <param name="order">Заказ orderId</param>
    /// <param name="productId">Идентификатор продукта из элемента заказа productId</param>
    [CanBeNull]
    public static IOrderRootItem Find(this IOrder order, Guid productId)
    {
        // Maps a product id to an order item id, filled from plain product items first and then
        // from compound items.
        var dictionary = new Dictionary<Guid, Guid>();

        // When several live items share a product, g.Last() keeps the one that comes latest in
        // Items order.
        dictionary.AddRange(order.Items.OfType<IOrderProductItem>()
            .Where(x => !x.Deleted)
            .Select(s => new { v = s.Id, k = s.Product.Id })
            .GroupBy(x => x.k)
            .ToDictionary(g => g.Key, g => g.Last().v));

        // Added after the plain items, so if a product id appears both as a plain item and as a
        // compound's primary component, the compound item's id overwrites it.
        dictionary.AddRange(order.Items.OfType<IOrderCompoundItem>()
            .Where(x => !x.Deleted)
            .Select(s => new { v = s.Id, k = s.PrimaryComponent.Product.Id })
            .GroupBy(x => x.k)
            .ToDictionary(g => g.Key, g => g.Last().v));

        if (dictionary.TryGetValue(productId, out var itemId))
            return order.Items.FirstOrDefault(x => x.Id == itemId);

        return null;
    }

    /// <summary>
    /// Turns one root item into its article number and amount; other item kinds yield nothing. For
    /// example, items of article A with amounts 1.5 and 2 sum to 3.5, and GetPositionList stores 3.
    /// </summary>
    private static IEnumerable<ItemPosition> GetPosition(IOrderRootItem x)
    {
        return x switch
        {
            IOrderProductItem productItem => new[]
                { new ItemPosition { Number = productItem.Product.Number, Amount = productItem.Amount } },
            IOrderCompoundItem compoundItem => new[]
                { new ItemPosition { Number = compoundItem.PrimaryComponent.Product.Number, Amount = compoundItem.Amount } },
            _ => Enumerable.Empty<ItemPosition>()
        };
    }

    #region Nested types

    private record ItemPosition
    {
        /// <summary>
        /// Null numbers are dropped before grouping in GetPositionList.
        /// </summary>
        public string Number { get; set; }

        public decimal Amount { get; set; }
    }

    #endregion
}
