/*
 * Holds the special-case switches of application settings, currently the single flag
 * mealsWithSubsidies.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class SpecialCases
    {
        public bool mealsWithSubsidies { get; set; }
    }
}
