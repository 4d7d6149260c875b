/*
 * Keeps the scanner list settings in a JSON file resolved against the working directory. Each
 * setter loads the current settings, changes the mode (and for presets the device list), writes
 * the whole object back, and returns null on success or an error message string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using ScanService.Models;

namespace ScanService.Helpers
{
    public class SettingsHelper
    {
        public const string ConfigFileName = "ScanListSettings.json";

        public static async Task<SettingsModelDto> GetSettingsModelDtoAsync()
        {
            // A missing file yields a default settings object, so the setters still work before
            // any file exists.
            if (!File.Exists(ConfigFileName))
            {
                return new SettingsModelDto();
            }

            var readFromFile = await File.ReadAllTextAsync(ConfigFileName);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<SettingsModelDto>(readFromFile);
        }

        public static async Task<string> SetConfigAuto()
        {
            // Reading and parsing happen outside the try, so their exceptions reach the caller
            // instead of becoming a returned message.
            var settingsModel = await GetSettingsModelDtoAsync();

            // Only the mode changes; any stored Devices list is written back unchanged.
            settingsModel.Type = SourceListType.Auto;

            var settingsJson = Newtonsoft.Json.JsonConvert.SerializeObject(settingsModel);

            try
            {
                await File.WriteAllTextAsync(ConfigFileName, settingsJson);
                return null;
            }
            catch
            {
                return "Не удалось переписать файл настроек";
            }
        }

        public static async Task<string> SetConfigPreset(string request)
        {
            var settingsModel = await GetSettingsModelDtoAsync();

            settingsModel.Type = SourceListType.Preset;
            // The request must be a JSON string array, e.g. ["ScannerA","ScannerB"]. Malformed
            // input throws here, before any write.
            settingsModel.Devices = JsonSerializer.Deserialize<List<string>>(request);

            var settingsJson = Newtonsoft.Json.JsonConvert.SerializeObject(settingsModel);

            try
            {
                await File.WriteAllTextAsync(ConfigFileName, settingsJson);
                return null;
            }
            catch (Exception e)
            {
                // The inner exception's message is appended when there is one, otherwise left
                // blank.
                return $@"При сохранении настроек показа сканеров были ошибки: {e.Message}{Environment.NewLine}InnerException: {e.InnerException?.Message}";
            }
        }
    }
}
