/*
 * A static list of ScannerParams for devices that need their own option mapping; it holds only
 * test:1, with a mode option and a source option.
 */
using System.Collections.Generic;

namespace ScanService.Models
{
    // Scanners whose SANE option values differ from the usual ones.
    public static class ScannersSettings
    {
        public static List<ScannerParams> Scanners { get; } = new List<ScannerParams>
        {
            new ScannerParams
            {
                // Both ADF keys map to the same device value, so for this device the source option
                // alone does not tell single from duplex feeding. PageSize and Duplex are left at
                // their defaults, a pair with null key and value.
                Name = "test:1",
                Parameters =
                {
                    ["Mode"] = new Parameter
                    {
                        Name = "mode",
                        PossibleValues = new Dictionary<string, string> { ["Color"] = "Color", ["Gray"] = "Gray" }
                    },
                    ["Source"] = new Parameter
                    {
                        Name = "source",
                        PossibleValues = new Dictionary<string, string>
                        {
                            ["Flatbed"] = "Flatbed",
                            ["ADF"] = "Automatic Document Feeder",
                            ["ADF Duplex"] = "Automatic Document Feeder"
                        }
                    }
                }
            }
        };
    }
}
