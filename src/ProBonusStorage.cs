/*
 * Keeps loyalty state for each order in a file-backed JSON list store, with the order id as the
 * only key. Every lookup skips null entries and matches on orderId. GetData returns the store's
 * first match, and AddOrReplace, UpdateData and RemoveData act on the entries that share that
 * order id.
 */
using System;
using Resto.Front.Api.Plugins.Common.Storage;
using Resto.Front.Api.Plugins.Common.Storage.Models;
using Resto.Front.Api.ProBonusPlugin.Models;

namespace Resto.Front.Api.ProBonusPlugin
{
    public class ProBonusStorage : IDisposable
    {
        private readonly FileListJsonStorage<StorageData> dataStorage;

        public ProBonusStorage(FileListJsonStorageOptions options)
        {
            dataStorage = new FileListJsonStorage<StorageData>(options);
        }
        public StorageData GetData(Guid orderId) => dataStorage.FirstOrDefault(a => a != null && a.orderId == orderId);
        public void AddOrReplace(StorageData data)
        {
            if (data == null)
            {
                // A null record is ignored silently rather than stored or rejected.
                return;
            }

            dataStorage.AddOrReplace(a => a != null && a.orderId == data.orderId, data, false, false);
        }
        
        public bool UpdateData(Guid orderId, Action<StorageData> update)
        {
            if (update == null)
            {
                // Unlike AddOrReplace, a missing argument here is an error, because a null
                // delegate cannot be applied.
                throw new ArgumentNullException(nameof(update));
            }

            return dataStorage.TryUpdateItem(a => a != null && a.orderId == orderId, update, true);
        }
        
        /// <summary>
        /// Returns the count reported by the store's RemoveAll for this order.
        /// </summary>
        public int RemoveData(Guid orderId) => dataStorage.RemoveAll(a => a != null && a.orderId == orderId);

        public void Dispose()
        {
            dataStorage.Dispose();
        }
    }
}
