/*
 * Holds a phone entry sent when creating an account; it has no id or text, unlike Phone.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class PhoneInput
    {
        public string number { get; set; }
        public bool isPrimary { get; set; }
        public bool isIdentifier { get; set; }
    }
}
