/*
 * Holds an account phone as returned: number, display text, primary and identifier flags, and an
 * id that may be null.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class Phone
    {
        public bool isPrimary { get; set; }
        public string text { get; set; }
        public bool isIdentifier { get; set; }
        public int? id { get; set; }
        public string number { get; set; }
    }
}
