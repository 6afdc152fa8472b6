/*
 * Gives the shape of the mapping file that CodeMapper reads: version, description and updated
 * metadata, plus a list of entries. Each entry pairs a menu item GUID string with a loyalty
 * product code, a name and a classification code.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class CodeMapperFile
    {
        public string version { get; set; }
        public string description { get; set; }
        public string updated { get; set; }
        public List<CodeMapping> mappings { get; set; }
    }

    public class CodeMapping
    {
        public string iikoGuid { get; set; }
        public string proBonusCode { get; set; }
        public string name { get; set; }
        public string classificationCode { get; set; }
    }
}
