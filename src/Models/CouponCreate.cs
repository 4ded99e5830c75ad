using System;
using System.Xml.Linq;
using LiteDB;
using Plugin.App.Models.Client;

namespace Plugin.App.Models
{
    /// <summary>
    /// Купон, созданный в заказе и ожидающий отправки при закрытии заказа.
    /// </summary>
    public class CouponCreate
    {
        /// <summary>
        /// Идентификатор заказа
        /// </summary>
        [BsonId]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Запрос на создание купона
        /// </summary>
        public CreateCouponRequest CouponRequest { get; set; }

        /// <summary>
        /// Блок купона для чека
        /// </summary>
        [BsonIgnore]
        public XElement ChequeData { get; set; }

        /// <summary>
        /// Блок купона для чека в виде XML: так его хранит LiteDB
        /// </summary>
        public string ChequeXml
        {
            get => ChequeData?.ToString(SaveOptions.DisableFormatting);
            set => ChequeData = string.IsNullOrEmpty(value) ? null : XElement.Parse(value);
        }
    }
}
