/*
 * Compares two SKU-to-quantity maps and returns a record for each SKU in the reference map whose
 * quantity differs from the current one, giving the change's direction and size.
 */
using System;
using System.Collections.Generic;
using Plugin.App.Models;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Helpers
{
    public static class OrderExtension
    {
        public static IReadOnlyList<SkuDelta> CalculateDiff(
            IReadOnlyDictionary<string, int> current,
            IReadOnlyDictionary<string, int> referenceList)
        {
            var result = new List<SkuDelta>();
            foreach (var item in referenceList)
            {
                // A SKU missing from current counts as zero, and SKUs found only in current are
                // never reported. Example: reference 5 and current 2 give Add, Delta 3, Amount 5;
                // reference 1 and current 4 give Remove, Delta 3.
                current.TryGetValue(item.Key, out int currentValue);
                var changed = item.Value - currentValue;
                if (changed == 0)
                    continue;

                var value = new SkuDelta()
                {
                    Sku = item.Key,
                    Amount = item.Value
                };

                if (changed > 0)
                {
                    value.Delta = changed;
                    value.Type = SkuChangeType.Add;
                }
                else if (changed < 0)
                {
                    value.Delta = -changed;
                    value.Type = SkuChangeType.Remove;
                }

                result.Add(value);
            }

            return result;
        }
    }
}
