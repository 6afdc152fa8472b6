/*
 * Wraps the list of check line items in a single object.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class CheckData
    {
        public List<CheckItem> items { get; set; }
    }
}
