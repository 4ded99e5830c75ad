/*
 * Builds coupon creation requests and the receipt fragment that prints a coupon. Coupon numbers
 * take the form prefix-base36, made from eight random bytes of one shared generator. CreateCoupon
 * scales each campaign's usage amount by how many times the order meets that campaign's triggers.
 * GetAfterCheque turns campaign descriptions into text blocks, putting a next-day expiry in place
 * of the %t placeholder, and appends a QR code that carries the coupon number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Plugin.App.Extensions;
using Plugin.App.Models.Client;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Helpers
{
    public static class CouponHelper
    {
        private static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
        public const string MarketingCampaignExtDataKey = "MarketingCampaignExtData";
        public const string CouponExtDataKey = "CouponExtData";
        public const string CouponOlapDataKey = "refill_data";
        public const string UpdateCouponExtDataKey = "UpdateCouponExtData";
        private const string DefaultPrefixForCheque = "cpn";
        private const string ExpirationPlaceholder = "%t";
        private const string ExpirationDateFormat = "dd-MM-yyyy HH:mm";
        private const string DefaultPrefix = "CPN";
        private const string BaseAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";


        public static string Generate(string prefix = DefaultPrefix)
        {
            return $"{prefix}-{ToBase36(NextRandomId())}";
        }

        private static long NextRandomId()
        {
            var bytes = new byte[8];
            // The generator is static and shared by all callers, so this lock serializes access to
            // it.
            lock (_rng)
            {
                _rng.GetBytes(bytes);
            }

            // Clearing the sign bit keeps the id non-negative, so ToBase36 never throws here; zero
            // is still possible and encodes as "0".
            return BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        }

        /// <summary>
        /// Encodes in base 36 using BaseAlphabet. 13 digits are enough for long.MaxValue, since
        /// 36^12 &lt; 2^63 &lt; 36^13.
        /// </summary>
        private static string ToBase36(long value)
        {
            if (value == 0)
            {
                return "0";
            }

            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            // Digits are written from the end of the buffer backwards, and sp ends on the most
            // significant digit; for example 71 gives 71 % 36 = 35, which is 'Z', then 1, which is
            // '1', so the result is "1Z".
            char[] buffer = new char[13];
            int sp = buffer.Length;

            while (value > 0)
            {
                buffer[--sp] = BaseAlphabet[(int) (value % BaseAlphabet.Length)];
                value /= BaseAlphabet.Length;
            }

            return new string(buffer, sp, buffer.Length - sp);
        }

        public static CreateCouponRequest CreateCoupon(IOrder order,
            IReadOnlyList<MarketingCampaign> marketingCampaign, Guid terminalId)
        {
            bool isMulti = marketingCampaign.Count > 1;
            return new CreateCouponRequest()
            {
                Number = isMulti ? Generate("MCPN") : Generate(DefaultPrefix),
                IssuedOrderNumber = order.Number.ToString(),
                IssuedTerminalId = terminalId,
                Campaigns = marketingCampaign.Select(s =>
                {
                    return new Campaign()
                    {
                        ActionId = s.Id,
                        AvailableCount = CalculateTriggerExecutions(order, s.TriggerPosition) *
                                         s.AvailableUsageAmount,
                    };
                }).ToList(),
                CreateAt = DateTime.Now,
            };
        }

        /// <summary>
        /// Counts the complete trigger sets in the order as the minimum, over all triggers, of
        /// count / required, using integer division. A trigger that is missing or gives zero is
        /// dropped instead of forcing zero, and a final zero becomes 1. Example: triggers {A:2,
        /// B:3} with 5 of A and 7 of B give 2 and 2, so 2. With 1 of A, the A term drops out and B
        /// alone gives 2.
        /// </summary>
        private static int CalculateTriggerExecutions(IOrder order, Dictionary<string, int> triggers)
        {
            var positions = order.GetPositionList();

            var executions = triggers
                .Select(trigger =>
                {
                    return positions.TryGetValue(trigger.Key, out int count)
                        ? count / trigger.Value
                        : 0;
                })
                .Where(x => x > 0)
                .DefaultIfEmpty(0)
                .Min();
            return executions == 0 ? 1 : executions;
        }

        /// <summary>
        /// "Возвращает <center> с блоками купонов и QR"
        /// </summary>
        public static XElement GetAfterCheque(
            IReadOnlyList<MarketingCampaign> marketingCampaigns,
            string couponNumber, DateTime? CouponCreateDate)
        {
            if (marketingCampaigns == null)
                throw new ArgumentNullException(nameof(marketingCampaigns));
            if (string.IsNullOrWhiteSpace(couponNumber))
                throw new ArgumentException("Coupon number cannot be empty.", nameof(couponNumber));

            var center = new XElement("center");

            // The expiry is one day after the coupon's creation date, or one day from now when no
            // date is given.
            var expiresAt = (CouponCreateDate != null
                ? CouponCreateDate.Value.AddDays(1)
                : DateTime.Now.AddDays(1));

            foreach (var campaign in marketingCampaigns)
            {
                var block = ConvertMarketingData(campaign, expiresAt);
                // A null campaign or one with a blank description adds neither a block nor its
                // separating line.
                if (block == null) continue;

                center.Add(new XElement("line"));
                center.Add(block);
            }

            var qr = new XElement("qrcode",
                new XAttribute("size", "normal"),
                new XAttribute("correction", "medium"),
                new XAttribute("align", "center"),
                $"cpn::{couponNumber}");
            center.Add(qr);

            return center;
        }

        private static XElement? ConvertMarketingData(MarketingCampaign? campaign,
            DateTime expiresAt)
        {
            if (campaign == null || string.IsNullOrWhiteSpace(campaign.Description))
                return null;

            // Every %t is replaced, and the invariant culture keeps the printed expiry independent
            // of the terminal's locale.
            string text = campaign.Description.Replace(ExpirationPlaceholder,
                expiresAt.ToString(ExpirationDateFormat,
                    CultureInfo.InvariantCulture));
            return new XElement("wrap", text);
        }
    }
}
