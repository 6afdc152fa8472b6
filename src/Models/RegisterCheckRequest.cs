/*
 * Body for registering a check with the bonus service. All sums are ints, so decimal amounts must
 * become whole numbers before they are set. rkUnit is nullable here, though ReturnCheckRequest
 * requires it, and checkData is a plain string.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class RegisterCheckRequest
    {
        public string restCode { get; set; }
        public string checkGuid { get; set; }
        public int accountId { get; set; }
        public int? rkUnit { get; set; }
        public int externalCheck { get; set; }
        public int bonusSpentSum { get; set; }
        public int discountSum { get; set; }
        public int bonusAccruedSum { get; set; }
        public int moneySpentSum { get; set; }
        public string checkData { get; set; }
    }
}
