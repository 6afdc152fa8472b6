/*
 * Holds the loyalty state of one order as persisted in the JSON file store, keyed by orderId:
 * phone, payable limit, check GUIDs, cashback, outcome flags, the linked account and a redeem
 * flag.
 */
using System;
using Newtonsoft.Json;
using Resto.Front.Api.Plugins.Common.Storage.Interfaces;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class StorageData : IStorageItem
    {
        public Guid orderId { get; set; }

        /// <summary>
        /// Excluded from JSON so the key is stored only once. It is rebuilt from orderId on every
        /// access in the default hyphenated Guid format.
        /// </summary>
        [JsonIgnore]
        public string StorageId => orderId.ToString();

        public string phone { get; set; }
        public decimal? maxPaySum { get; set; }
        public string checkGuid { get; set; }
        public string accrualCheckGuid { get; set; }
        public decimal cashbackEarned { get; set; }
        public bool transactionCompleted { get; set; }
        public bool accrualFailed { get; set; }
        public Account account { get; set; }
        public bool redeem { get; set; }
    }
}
