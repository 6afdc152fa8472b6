/*
 * Describes an identifier type: name, id, system flag and systemType string.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class IdentifierType
    {
        public string name { get; set; }
        public int id { get; set; }
        public bool system { get; set; }
        public string systemType { get; set; }
    }
}
