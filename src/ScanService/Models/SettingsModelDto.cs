/*
 * Which scanners the source list shows: all of them under Auto, or under Preset only the chosen
 * device names.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ScanService.Models
{
    public class SettingsModelDto
    {
        public SourceListType Type { get; set; }
        public List<string> Devices { get; set; } = new List<string>();
    }

    /// <summary>
    /// Written and read as the names "Auto" and "Preset" rather than as 0 and 1.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SourceListType
    {
        Auto,
        Preset
    }
}
