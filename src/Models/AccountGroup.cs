/*
 * Holds an account group with its id, name and a template carrying a starting balance.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class AccountGroup
    {
        public int id { get; set; }
        public string name { get; set; }
        public AccountGroupTemplate template { get; set; }
    }
}
