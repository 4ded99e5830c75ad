using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

/// <summary>
/// One page of results as returned by the service; Items is null when the "result" field is
/// missing.
/// </summary>
public class PaginationResponse<T>
{
    /// <summary>
    /// Номер текущей страницы
    /// </summary>
    [JsonProperty("page")]
    public int Page { get; set; }

    /// <summary>
    /// Кол-во записей на странице
    /// </summary>
    [JsonProperty("per_page")]
    public int PerPage { get; set; }

    /// <summary>
    /// Результат запроса
    /// </summary>
    [JsonProperty("result")]
    public ICollection<T>? Items { get; set; }
}
