/*
 * Options of a list storage kept in one JSON file, given by its file name.
 */
namespace Resto.Front.Api.Plugins.Common.Storage.Models
{
    public class FileListJsonStorageOptions : FileJsonStorageOptions
    {
        public FileListJsonStorageOptions(string fileName)
        {
            FileName = fileName;
        }
    }
}
