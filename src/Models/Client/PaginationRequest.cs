using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Page request body for the campaign service; the filter type T is serialized under "filter"
    /// and may be null.
    /// </summary>
    public class PaginationRequest<T>
    {
        /// <summary>
        ///  Номер страницы
        /// </summary>
        [JsonProperty("page")]
        public int Page { get; set; }

        /// <summary>
        ///  Кол-во записей на одной странице
        /// </summary>
        [JsonProperty("per_page")]
        public int PerPage { get; set; }

        /// <summary>
        ///  Фильтры.
        /// </summary>
        [JsonProperty("filter")]
        public T? Filter { get; set; }
    }
}
