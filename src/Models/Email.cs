/*
 * Holds an account email address and whether it is the primary one.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class Email
    {
        public string address { get; set; }
        public bool isPrimary { get; set; }
    }
}
