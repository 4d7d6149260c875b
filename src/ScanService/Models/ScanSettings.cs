/*
 * A scan request read from JSON with Newtonsoft, with enum fields given by name, such as "Gray" or
 * "Duplex".
 */
using Newtonsoft.Json;

namespace ScanService.Models
{
    public class ScanSettings
    {
        public string SourceName { get; set; }
        public string Dpi { get; set; }
        public ScanMode Mode { get; set; }
        public bool UseADF { get; set; }
        public ADFMode ADFMode { get; set; }
        public Format Format { get; set; }

        /// <summary>
        /// Fields absent from the JSON keep their defaults: the first enum member (Color, Single,
        /// Jpeg), false for UseADF and null for the strings. Dpi stays text.
        /// </summary>
        public static ScanSettings Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<ScanSettings>(json);
        }
    }

    public enum ScanMode
    {
        Color,
        Gray
    }

    public enum ADFMode
    {
        Single,
        Duplex
    }

    public enum Format
    {
        Jpeg,
        Png,
        Tiff,
        Pdf
    }
}
