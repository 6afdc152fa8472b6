/*
 * Refers to an account group by id alone, as InsertAccountRequest does.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class AccountGroupRef
    {
        public int id { get; set; }
    }
}
