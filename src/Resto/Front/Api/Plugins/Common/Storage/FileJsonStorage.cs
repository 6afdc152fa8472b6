/*
 * Persists one T object as a single JSON file in the plugin data storage directory. Load and Save
 * share one lock per instance, and both log I/O and JSON errors rather than throw them. Load
 * returns null for a missing, unreadable, empty or corrupt file. Save writes a temporary file
 * first and then swaps it into place, so a write that fails midway leaves the existing file
 * untouched.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.Plugins.Common.Json;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage.Models;

namespace Resto.Front.Api.Plugins.Common.Storage
{
    public abstract class FileJsonStorage<T> : BaseStorage<T>
        where T : class, new()
    {
        private readonly PluginLogger _logger = new PluginLogger($"{nameof(FileJsonStorage<T>)}<{typeof(T).Name}>");
        private readonly object fileLock = new object();
        protected readonly string FilePath;
        protected readonly JsonSerializerSettings SerializeSettings = JsonSettings.Default.WithFormatting(Formatting.Indented);
        private const string TempFileSuffix = ".tmp";

        public FileJsonStorage(FileJsonStorageOptions options)
            : base(options)
        {
            // Options can override the indented default settings; null keeps the default.
            SerializeSettings = options.SerializeSettings ?? this.SerializeSettings;

            // Only the file name part is kept, so any directory given in options is dropped and
            // the file always lands in the data storage directory.
            string fileName = Path.GetFileName(options.FileName);
            string fileNameExt = Path.GetExtension(fileName);
            // A name with no extension gets .json, so orders becomes orders.json. Any other
            // extension is kept and only logged as a warning.
            if (string.IsNullOrEmpty(fileNameExt))
            {
                fileName = $"{Path.GetFileNameWithoutExtension(fileName)}.json";
            }
            fileNameExt = Path.GetExtension(fileName);

            if (fileNameExt != ".json")
            {
                _logger.Warn($"File path extension: {fileNameExt ?? "<NULL>"} is not '.json'");
            }

            FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName);

            _logger.Info($"Created. FilePath: '{FilePath}'");
        }

        protected override T Load()
        {
            // Reads take the same lock as writes, so within this instance a load never runs while
            // a save is swapping files.
            lock (fileLock)
            {
                return LoadFile();
            }
        }

        protected override void Save(T data)
        {
            lock (fileLock)
            {
                SaveFile(data);
            }
        }

        private T LoadFile()
        {
            // No file yet means no stored data, signalled by null like the failure cases below.
            if (!File.Exists(FilePath))
            {
                return null;
            }

            string json;
            try
            {
                json = File.ReadAllText(FilePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on read data from file '{FilePath}'", ex);
                return null;
            }

            if (string.IsNullOrEmpty(json))
            {
                return null; // Пустой файл - новое хранилище
            }

            try
            {
                var data = JsonConvert.DeserializeObject<T>(json, this.SerializeSettings);
                // A file holding the JSON literal null yields a fresh default T, unlike an empty
                // file, which yields null.
                if (data == null)
                {
                    _logger.Warn($"File '{FilePath}' contains no data, empty storage data is used");
                    return new T();
                }

                return data;
            }
            catch (Exception ex)
            {
                // Corrupt JSON is logged and reported as null, the same result as a missing file.
                _logger.Error($"Error on deserialize data from file '{FilePath}' to object '{typeof(T).Name}'", ex);
                return null;
            }
        }

        private void SaveFile(T data)
        {
            // The temp file sits next to the target with .tmp appended, so orders.json uses
            // orders.json.tmp. This keeps both on one volume for Replace and Move.
            string tempPath = FilePath + TempFileSuffix;
            try
            {
                string json = data.ToJson(SerializeSettings);
                File.WriteAllText(tempPath, json);
                // File.Replace needs an existing destination, so the first save moves the temp
                // file instead.
                if (File.Exists(FilePath))
                {
                    File.Replace(tempPath, FilePath, null);
                }
                else
                {
                    File.Move(tempPath, FilePath);
                }
                _logger.Info($"Data saved to file '{FilePath}'");
            }
            catch (Exception ex)
            {
                // Save failures are only logged and the caller gets no signal. A failure before
                // the swap leaves the previous file as it was.
                _logger.Error($"Error on save data to file '{FilePath}'", ex);
            }
            finally
            {
                // Runs on every path. After a successful swap the temp file is already gone, so
                // this only matters after a failure.
                DeleteTempFile(tempPath);
            }
        }

        /// <summary>
        /// Cleanup errors are logged and swallowed so they never mask the outcome of the save.
        /// </summary>
        private void DeleteTempFile(string tempPath)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on delete temporary storage file", ex);
            }
        }
    }
}
