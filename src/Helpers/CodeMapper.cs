/*
 * Builds an in-memory lookup from menu item GUIDs to loyalty product codes, read once from a JSON
 * config file when the mapper is constructed. Convert then answers only from that dictionary. It
 * returns null for any unmapped GUID, including every GUID when the file was missing or had no
 * mappings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.ProBonusPlugin;
using Resto.Front.Api.ProBonusPlugin.Models;
using Resto.Front.Api.ProBonusPlugin.Properties;

namespace Resto.Front.Api.ProBonusPlugin.Helpers
{
    public class CodeMapper
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CodeMapper));
        private readonly Dictionary<Guid, string> codes = new Dictionary<Guid, string>();

        public CodeMapper()
        {
            // A blank setting falls back to the default file name, and a relative path is resolved
            // under the plugin configs directory. For example, CodeMapper.json becomes that
            // directory plus CodeMapper.json.
            var configPath = Settings.Default.CodeMapperFilePath;
            if (string.IsNullOrWhiteSpace(configPath))
            {
                configPath = "CodeMapper.json";
            }

            var resolvedPath = Path.IsPathRooted(configPath)
                ? configPath
                : Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), configPath);

            // A missing file is logged and leaves the mapper empty instead of failing
            // construction.
            if (!File.Exists(resolvedPath))
            {
                _logger.Error($"CodeMapper file not found: {resolvedPath}");
                return;
            }

            var json = File.ReadAllText(resolvedPath);
            var mapper = JsonConvert.DeserializeObject<CodeMapperFile>(json);
            if (mapper?.mappings == null)
            {
                return;
            }

            foreach (var map in mapper.mappings)
            {
                // Entries with no loyalty code are skipped, so a GUID is never mapped to a blank
                // code.
                if (map == null || string.IsNullOrWhiteSpace(map.proBonusCode))
                {
                    continue;
                }

                // Entries with an unparseable GUID are skipped without a log entry. A repeated
                // GUID keeps the last code, so two entries for one GUID with codes A then B map it
                // to B.
                if (Guid.TryParse(map.iikoGuid, out var guid))
                {
                    codes[guid] = map.proBonusCode;
                }
            }
        }

        public string Convert(Guid iikoGuid) => codes.TryGetValue(iikoGuid, out var code) ? code : null;
    }
}
