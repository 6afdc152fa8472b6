/*
 * Holds a loyalty account as the bonus service returns it: names, block status, bonus balances,
 * group, contacts and identifiers. The parts whose shape is not modelled (discount, couponsDishes,
 * invitedReferralsInfo, plus stamps inside promotions) are JToken values, so any JSON there
 * deserializes without a fixed type.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class Account
    {
        public int id { get; set; }
        public string fName { get; set; }
        public string lName { get; set; }
        public string mName { get; set; }
        /// <summary>
        /// Nullable, so an absent or null value stays null instead of becoming zero.
        /// </summary>
        public int? sex { get; set; }
        public bool draft { get; set; }
        public bool isBlocked { get; set; }
        public string blockReason { get; set; }
        public decimal bonusBalance { get; set; }
        public decimal bonusAwaitingIssue { get; set; }
        public decimal bonusBurnSoon { get; set; }
        public AccountGroup accountGroup { get; set; }
        public JToken discount { get; set; }
        public List<Phone> phones { get; set; }
        public List<Email> emails { get; set; }
        public List<Identifier> identifiers { get; set; }
        /// <summary>
        /// Kept as the raw string from the response; no date parsing happens here.
        /// </summary>
        public string createDatetime { get; set; }
        public ReferralInfo referralInfo { get; set; }
        public Promotions promotions { get; set; }
        public JToken couponsDishes { get; set; }
        public JToken invitedReferralsInfo { get; set; }
    }
}
