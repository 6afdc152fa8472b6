/*
 * Holds the initial bonus sum of an account, with an optional lifetime value.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class StartingBalance
    {
        public decimal sum { get; set; }
        public decimal? lifetime { get; set; }
    }
}
