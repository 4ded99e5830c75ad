using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models
{
    /// <summary>
    /// Событие шины сообщений: что случилось и с какой сущностью.
    /// </summary>
    public class MessageEvent<T>
    {
        /// <summary>
        /// Тип события
        /// </summary>
        [JsonProperty("event")]
        public SyncEvent Event { get; set; }

        /// <summary>
        /// Сущность события
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; set; }

        /// <summary>
        /// Прочитать событие из тела сообщения
        /// </summary>
        /// <param name="json">Тело сообщения</param>
        public static MessageEvent<T> Create(string json) =>
            JsonConvert.DeserializeObject<MessageEvent<T>>(json);
    }
}
