namespace ScanService.Models
{
    public class ScannerOption
    {
        /// <summary>
        /// The name without dashes. One letter means the short form.
        /// </summary>
        public string Switch { get; set; }
        public string CurrentSetting { get; set; }
        // Rendered as --switch=value: scanimage needs '=' for options whose argument is optional.
        public bool ThroughEquals { get; set; }
    }
}
