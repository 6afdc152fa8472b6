/*
 * Holds one account transaction as listed by the service: the account and its group, the date and
 * time as a string, and the kind and name. It also has the sum with an optional delayed sum, plus
 * check and restaurant references.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class TransactionItem
    {
        public int accountId { get; set; }
        public string accountOwner { get; set; }
        public int accountGroupId { get; set; }
        public string accountGroupName { get; set; }
        public string dateTime { get; set; }
        public string transactionKind { get; set; }
        public string transactionName { get; set; }
        public decimal transactionSum { get; set; }
        public decimal? transactionDelayedSum { get; set; }
        public string checkId { get; set; }
        public int? restaurantId { get; set; }
        public string restaurantName { get; set; }
        public string rkCheck { get; set; }
        public int? rkUnit { get; set; }
        public string identifierCode { get; set; }
        public string identifierName { get; set; }
        /// <summary>
        /// Nullable like the other optional references, so a missing value stays null instead of
        /// false.
        /// </summary>
        public bool? isExternal { get; set; }
    }
}
