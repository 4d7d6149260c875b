/*
 * Describes one device by name and, for each setting key, the device's own option name and the
 * value to pass for each generic value.
 */
using System.Collections.Generic;

namespace ScanService.Models
{
    public class ScannerParams
    {
        public string Name { get; set; }
        public KeyValuePair<string, string> PageSize { get; set; }
        public KeyValuePair<string, string> Duplex { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so object initializers can add entries into it, as
        /// ScannersSettings does.
        /// </summary>
        public Dictionary<string, Parameter> Parameters { get; set; } = new Dictionary<string, Parameter>();
    }

    public class Parameter
    {
        public string Name { get; set; }
        public Dictionary<string, string> PossibleValues { get; set; }
    }
}
