using System.Diagnostics;

namespace ScanService.Helpers
{
    public static class ScanImage
    {
        // A scanimage process, not yet started, whose stdout and stderr the caller reads.
        public static Process GetProc(string args)
        {
            // Both streams are redirected, so the caller must read them, or scanimage can block on
            // a full pipe.
            var ps = new Process();
            ps.StartInfo = new ProcessStartInfo("scanimage", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return ps;
        }
    }
}
