/*
 * Keeps a list of T in one JSON file through FileJsonStorage. The list is loaded when the storage
 * is created, a missing or unreadable file giving an empty list, and each change is saved at once.
 * One lock guards the list, so callers on several threads see and write one consistent list.
 * Items are found by predicate; the items handed out are the stored instances themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage.Interfaces;
using Resto.Front.Api.Plugins.Common.Storage.Models;

namespace Resto.Front.Api.Plugins.Common.Storage
{
    public class FileListJsonStorage<T> : FileJsonStorage<List<T>>, IDisposable
        where T : class, IStorageItem
    {
        private readonly PluginLogger _logger = new PluginLogger($"{nameof(FileListJsonStorage<T>)}<{typeof(T).Name}>");
        private readonly object itemsLock = new object();
        private readonly List<T> items;

        public FileListJsonStorage(FileListJsonStorageOptions options)
            : base(options)
        {
            items = Load() ?? new List<T>();
            _logger.Info($"Loaded {items.Count} items");
        }

        public T FirstOrDefault(Func<T, bool> predicate)
        {
            lock (itemsLock)
            {
                return items.FirstOrDefault(predicate);
            }
        }

        /// <summary>
        /// Puts the item in the place of the first match, and removes the later matches unless
        /// firstOnly is set. With no match the item is added at the end, unless replaceOnly is set.
        /// Returns whether the list changed.
        /// </summary>
        public bool AddOrReplace(Func<T, bool> predicate, T item, bool firstOnly, bool replaceOnly)
        {
            lock (itemsLock)
            {
                var index = items.FindIndex(x => predicate(x));
                if (index < 0)
                {
                    if (replaceOnly)
                    {
                        return false;
                    }

                    items.Add(item);
                }
                else
                {
                    items[index] = item;
                    if (!firstOnly)
                    {
                        for (var i = items.Count - 1; i > index; i--)
                        {
                            if (predicate(items[i]))
                            {
                                items.RemoveAt(i);
                            }
                        }
                    }
                }

                _logger.Info($"Stored item {item?.StorageId}", nameof(AddOrReplace));
                Save(items);
                return true;
            }
        }

        /// <summary>
        /// Applies update to every match when all is set, else to the first one, and saves.
        /// Returns false when nothing matched.
        /// </summary>
        public bool TryUpdateItem(Func<T, bool> predicate, Action<T> update, bool all)
        {
            lock (itemsLock)
            {
                var matches = items.Where(predicate).Take(all ? int.MaxValue : 1).ToList();
                if (matches.Count == 0)
                {
                    return false;
                }

                matches.ForEach(update);
                Save(items);
                return true;
            }
        }

        /// <summary>
        /// Returns how many items were removed; the file is written only when there were any.
        /// </summary>
        public int RemoveAll(Func<T, bool> predicate)
        {
            lock (itemsLock)
            {
                var count = items.RemoveAll(x => predicate(x));
                if (count > 0)
                {
                    Save(items);
                }

                return count;
            }
        }

        /// <summary>
        /// Saves the list once more, so changes made to handed-out items reach the file too.
        /// </summary>
        public void Dispose()
        {
            lock (itemsLock)
            {
                Save(items);
            }
        }
    }
}
