/*
 * Account-creation body that gives the group as a bare accountGroupId instead of a group object
 * and carries no starting balance.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class InsertByTemplateRequest
    {
        public List<PhoneInput> phones { get; set; }
        public List<object> identifiers { get; set; }
        public bool draft { get; set; }
        public int accountGroupId { get; set; }
        public string fName { get; set; }
        public string lName { get; set; }
    }
}
