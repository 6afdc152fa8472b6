/*
 * Holds the result of a partial phone search: a count and the matching accounts in short form.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class FindByPhonePartResponse
    {
        public int count { get; set; }
        public List<PhonePartAccount> accounts { get; set; }
    }
}
