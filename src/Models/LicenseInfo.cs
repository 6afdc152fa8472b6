/*
 * Holds the license state reported by the bonus service. It has online and valid flags, status and
 * message text, and the expiry as a string. Sublicense ids and names are also strings, followed by
 * the licensed object, project name and license count.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class LicenseInfo
    {
        public bool online { get; set; }
        public bool valid { get; set; }
        public string status { get; set; }
        public string expired { get; set; }
        public string message { get; set; }
        public string sublicensesIds { get; set; }
        public string sublicensesStrs { get; set; }
        public int objectId { get; set; }
        public string objectName { get; set; }
        public string projectName { get; set; }
        public int projectLicenseCount { get; set; }
        public string applicationVersion { get; set; }
    }
}
