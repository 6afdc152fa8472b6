/*
 * Holds the starting balance that an account group's template defines.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class AccountGroupTemplate
    {
        public StartingBalance startingBalance { get; set; }
    }
}
