/*
 * Holds one check line with dish code, name, quantity and price. accrue_bonus is nullable so it
 * can be left unset.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class CheckItem
    {
        public string dish_code { get; set; }
        public string name { get; set; }
        public decimal qty { get; set; }
        public decimal price { get; set; }
        public bool? accrue_bonus { get; set; }
    }
}
