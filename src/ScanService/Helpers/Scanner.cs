/*
 * Runs scanimage against one SANE device, named at construction. GetSpecificOptions returns the
 * device's option listing (-A). Scan builds a command line from Options plus the output format and
 * runs it to the end, adding each stderr line to errors and returning the exit code. Callers fill
 * Options before calling Scan.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using ScanService.Models;

namespace ScanService.Helpers
{
    public class Scanner
    {
        private readonly string _name;
        private readonly ILogger _logger;

        public List<ScannerOption> Options { get; } = new List<ScannerOption>();

        public Scanner(string name, ILogger logger)
        {
            _name = name;
            _logger = logger;
        }

        public void GetSpecificOptions(out string output)
        {
            using var ps = ScanImage.GetProc($"-d \"{_name}\" -A");
            ps.Start();
            output = ps.StandardOutput.ReadToEnd();
            _logger.LogInformation(ps.StandardError.ReadToEnd());
            ps.WaitForExit();
        }

        public int Scan(Format format, ref List<string> errors)
        {
            // Each option becomes one argument. A one-letter switch x gives -x "v", a
            // ThroughEquals option gives --name="v", and any other gives --name "v"; for example,
            // Switch mode with value Gray gives --mode "Gray".
            var args = Options.Select(o => o.Switch.Length == 1 ? $"-{o.Switch} \"{o.CurrentSetting}\""
                : o.ThroughEquals ? $"--{o.Switch}=\"{o.CurrentSetting}\"" : $"--{o.Switch} \"{o.CurrentSetting}\"");
            // Format names are lowercased: Jpeg becomes --format=jpeg and Pdf becomes
            // --format=pdf.
            using var ps = ScanImage.GetProc($"-d \"{_name}\" {string.Join(" ", args)} --format={format.ToString().ToLower()}");
            _logger.LogInformation("scanimage " + ps.StartInfo.Arguments);
            ps.Start();
            string line;
            // stderr is read line by line until scanimage closes it; stdout is then drained and
            // dropped, so nothing written there is kept as an image.
            while ((line = ps.StandardError.ReadLine()) != null)
            {
                errors.Add(line);
            }
            ps.StandardOutput.ReadToEnd();
            ps.WaitForExit();
            return ps.ExitCode;
        }
    }
}
