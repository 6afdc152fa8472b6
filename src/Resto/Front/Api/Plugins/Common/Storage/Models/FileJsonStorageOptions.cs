/*
 * Options of a storage kept in one JSON file: the file name, and settings that replace the
 * storage's indented default when they are set.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.Plugins.Common.Storage.Models
{
    public class FileJsonStorageOptions : StorageOptions
    {
        public string FileName { get; set; }
        public JsonSerializerSettings SerializeSettings { get; set; }
    }
}
