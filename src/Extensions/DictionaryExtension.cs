/*
 * Merges one dictionary into another in place, key by key.
 */
using System.Collections.Generic;

namespace Plugin.App.Extensions;

/// <summary>
/// Методы расширения для работы со словарями
/// </summary>
public static class DictionaryExtension
{
    /// <summary>
    /// Добавить или обновить записи из словаря
    /// </summary>
    /// <param name="destination">Глобальный словарь</param>
    /// <param name="source">Новые записи</param>
    public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> destination, IDictionary<TKey, TValue> source)
    {
        destination ??= new Dictionary<TKey, TValue>();

        // Indexer assignment adds new keys and overwrites existing ones, so on a duplicate key the
        // source value wins; source must not be null.
        foreach (KeyValuePair<TKey, TValue> item in source)
            destination[item.Key] = item.Value;
    }
}
