/*
 * Holds the current bonus balance and the largest sum payable with bonuses.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class AvailableBonusesResponse
    {
        public decimal balance { get; set; }
        public decimal maxPaySum { get; set; }
    }
}
