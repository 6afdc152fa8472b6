/*
 * Holds the referral details of an account. invitingAccountId is nullable, and rewardReceived is a
 * raw JToken that accepts any shape.
 */
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class ReferralInfo
    {
        public string fullName { get; set; }
        public string createDatetime { get; set; }
        public JToken rewardReceived { get; set; }
        public int? invitingAccountId { get; set; }
        public string invitingAccountFullName { get; set; }
    }
}
