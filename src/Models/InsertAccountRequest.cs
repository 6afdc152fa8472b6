/*
 * Request body for creating an account with an explicit group reference and starting balance.
 * identifiers is a list of plain objects, so any JSON shape can be sent in it.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class InsertAccountRequest
    {
        public List<PhoneInput> phones { get; set; }
        public List<object> identifiers { get; set; }
        public bool draft { get; set; }
        public AccountGroupRef accountGroup { get; set; }
        public StartingBalance startingBalance { get; set; }
        public string fName { get; set; }
        public string lName { get; set; }
    }
}
