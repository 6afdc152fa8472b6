/*
 * Body for returning a check, identified by restaurant code, check GUID and unit.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class ReturnCheckRequest
    {
        public string restCode { get; set; }
        public string checkGuid { get; set; }
        public int rkUnit { get; set; }
    }
}
