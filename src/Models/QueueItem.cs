using System;
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models
{
    /// <summary>
    /// Запрос к сервису купонов, ожидающий повторной отправки.
    /// </summary>
    public class QueueItem
    {
        /// <summary>
        /// Идентификатор записи
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Идентификатор купона
        /// </summary>
        public Guid CouponId { get; set; }

        /// <summary>
        /// Тип запроса
        /// </summary>
        public QueueType Type { get; set; }

        /// <summary>
        /// Тело запроса в JSON
        /// </summary>
        public string Payload { get; set; }

        /// <summary>
        /// Время постановки в очередь (UTC)
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Прочитать тело запроса
        /// </summary>
        public T GetPayload<T>() => JsonConvert.DeserializeObject<T>(Payload);
    }
}
