/*
 * An item of a list storage, named in the storage's log by its StorageId.
 */
namespace Resto.Front.Api.Plugins.Common.Storage.Interfaces
{
    public interface IStorageItem
    {
        string StorageId { get; }
    }
}
