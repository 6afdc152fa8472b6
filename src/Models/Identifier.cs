/*
 * Holds an account identifier code with its type, id and whether it is a system code.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class Identifier
    {
        public IdentifierType identifierType { get; set; }
        public int id { get; set; }
        public string code { get; set; }
        public bool isSysCode { get; set; }
    }
}
