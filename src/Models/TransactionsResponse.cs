/*
 * Holds the transaction history of one account over a date range: the owner's name, the draft
 * flag, decimal totals split by kind, and the list of items.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class TransactionsResponse
    {
        public string accountOwnerFullName { get; set; }
        public string dateBegin { get; set; }
        public string dateEnd { get; set; }
        public bool isDraft { get; set; }
        public decimal totalMoney { get; set; }
        public decimal totalDiscount { get; set; }
        public decimal totalReward { get; set; }
        public decimal totalSpent { get; set; }
        public decimal totalManualRefill { get; set; }
        public decimal totalManualWithdrawal { get; set; }
        public decimal totalManualPromotionRefill { get; set; }
        public decimal totalManualPromotionWithdrawal { get; set; }
        /// <summary>
        /// The totalDelayed group parallels the reward and manual totals above. Every total is a
        /// decimal, so fractional bonus amounts stay exact.
        /// </summary>
        public decimal totalDelayedReward { get; set; }
        public decimal totalDelayedManualRefill { get; set; }
        public decimal totalDelayedManualWithdrawal { get; set; }
        public decimal totalDelayedManualPromotionRefill { get; set; }
        public decimal totalDelayedManualPromotionWithdrawal { get; set; }
        public List<TransactionItem> items { get; set; }
    }
}
