/*
 * Abstract base for storages that load and save one whole T. It only holds the options and leaves
 * Load and Save to subclasses, and constructing it with null options throws.
 */
using System;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage.Models;

namespace Resto.Front.Api.Plugins.Common.Storage
{
    public abstract class BaseStorage<T>
        where T : class, new()
    {
        protected readonly StorageOptions Options;

        protected abstract T Load();

        protected abstract void Save(T data);

        protected BaseStorage(StorageOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            Options = options;
        }
    }
}
