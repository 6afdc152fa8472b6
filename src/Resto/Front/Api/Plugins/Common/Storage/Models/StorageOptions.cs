/*
 * Base of the options that a storage is created with.
 */
namespace Resto.Front.Api.Plugins.Common.Storage.Models
{
    public abstract class StorageOptions
    {
    }
}
