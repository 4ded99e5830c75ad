/*
 * Wraps a LiteDB database opened from the given connection string and exposes named collections
 * for coupons, campaigns, new coupons and queue items. Enqueue serializes a request to JSON and
 * stores it in the queue, tied to a coupon id and a queue type.
 */
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Models;
using LiteDB;
using Newtonsoft.Json;
using System;

namespace Plugin.App.Services
{
    public class StorageService : IStorageService, IDisposable
    {
        private readonly LiteDatabase _db;

        public StorageService(string connectionString)
        {
            _db = new LiteDatabase(connectionString);
        }

        /// <summary>
        /// The quoted names are the stored collection names, so changing one leaves existing
        /// documents under the old name.
        /// </summary>
        public ILiteCollection<Coupon> Coupons => _db.GetCollection<Coupon>("coupons");
        public ILiteCollection<MarketingCampaign> Campaigns => _db.GetCollection<MarketingCampaign>("campaigns");
        public ILiteCollection<CouponCreate> CouponCreates => _db.GetCollection<CouponCreate>("new_coupons");
        public ILiteCollection<QueueItem> Queue => _db.GetCollection<QueueItem>("queue");

        /// <summary>
        /// Returns the inserted item so the caller gets its new Id. CreatedAt is stored in UTC.
        /// </summary>
        public QueueItem Enqueue<T>(T request, Guid couponId, QueueType type)
        {
            var item = new QueueItem()
            {
                Id = Guid.NewGuid(),
                CouponId = couponId,
                Type = type,
                Payload = JsonConvert.SerializeObject(request),
                CreatedAt = DateTime.UtcNow,
            };

            Queue.Insert(item);

            return item;
        }

        public void Dispose()
        {
            // Closes the database; the collection properties should not be used afterwards.
            _db.Dispose();
        }
    }
}
