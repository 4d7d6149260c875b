/*
 * Exposes HTTP endpoints under /api/scan that drive a scanner, keep its raw output as files in a
 * temp folder taken from configuration, and pass those files to ImageProcessingHelper and
 * ImageService for thumbnails, rotation and final document assembly. Create asks AddSourceOptions
 * to fill the Scanner's option list, either from a matching preset in ScannersSettings or by
 * parsing the device's own option listing. It then runs the scan, turns known stderr text into
 * user messages and hands a file name or name pattern to ProcessScanResult. Device lists come from
 * running scanimage and are cached for one minute under "scanners" in the shared IMemoryCache. The
 * cache is read and refreshed by Create, GetSourceList and GetSourceListAll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using JsonConvert = Newtonsoft.Json.JsonConvert;

using ScanService.Helpers;
using ScanService.Models;

namespace ScanService.Controllers;

[ApiController]
[Route("/api/scan")]
public class ScanController : ControllerBase
{
    private readonly ILogger<ScanController> _logger;
    /// <summary>
    /// Holds the scanimage device list under the key "scanners" for one minute, so repeated list
    /// requests do not restart the process each time.
    /// </summary>
    private IMemoryCache _cache;
    /// <summary>
    /// Root folder for every file this controller reads, writes or deletes; ids from requests are
    /// file names or name prefixes inside it.
    /// </summary>
    private readonly string tempScanPath;
    private readonly string version;
    /// <summary>
    /// Read from the "VersionAsse" key; a missing key leaves it null, and GetVersion then returns
    /// null for "assembly".
    /// </summary>
    private readonly string assemblyVersion;

    /// <summary>
    /// A scan that ends with this exit code is run once more in Create before the result is judged.
    /// </summary>
    private const int SANE_STATUS_INVAL = 4;
    /// <summary>
    /// The constructor reads the temp path and version strings from configuration and makes sure
    /// the temp folder exists. A folder that cannot be created makes construction fail, so no
    /// endpoint runs without it.
    /// </summary>
    public ScanController(ILogger<ScanController> logger, IConfiguration configuration, IMemoryCache cache)
    {
        _logger = logger;
        _cache = cache;

        tempScanPath = configuration["TempPath"];
        version = configuration["Version"];
        assemblyVersion = configuration["VersionAsse"];

        _logger.LogInformation("tempPath is '" + tempScanPath + "'");
        _logger.LogInformation("version is '" + assemblyVersion + "'");
        try
        {
            // Creating the folder here means later Directory.GetFiles calls and scanner output
            // paths can assume it exists.
            if (!Directory.Exists(tempScanPath))
            {
                Directory.CreateDirectory(tempScanPath);
            }
        }
        catch (Exception e)
        {
            _logger.LogError($"Невозможно создать временную папку {tempScanPath} : {e.Message}");
            // The exception is rethrown after logging, so the request fails instead of going on
            // with a missing folder.
            throw e;
        }
    }

    [HttpGet]
    [Route("getversion")]
    public IActionResult GetVersion()
    {
        try
        {
            // Returns both configured strings as a JSON object with the properties version and
            // assembly.
            return Ok(new { version = version, assembly = assemblyVersion });
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpGet]
    [Route("getthumbnail/{id}")]
    public IActionResult GetThumbnail(string id)
    {
        try
        {
            _logger.LogInformation("getting a thumbnail");
            // The id is combined with the temp folder as a file name, so it must be a name
            // produced by an earlier scan or rotation.
            var path = Path.Combine(tempScanPath, id);
            _logger.LogInformation($"path = {path}");
            using Image image = Image.FromFile(path);

            // Width is fixed at 300 and height keeps the aspect ratio. For a 2480 x 3508 page, 300
            // * 3508 = 1052400, and integer division by 2480 gives 424. Multiplying before
            // dividing keeps that precision.
            int thumbnailWidth = 300;
            // new height based on aspect ratio of original image
            int thumbnailHeight = thumbnailWidth * image.Height / image.Width;
            using Image thumbnail = image.GetThumbnailImage(thumbnailWidth, thumbnailHeight, null, IntPtr.Zero);

            _logger.LogInformation("got the thumbnail");
            // The stream is not disposed here because FileStreamResult disposes it after writing
            // the response body.
            MemoryStream ms = new MemoryStream();
            thumbnail.Save(ms, ImageFormat.Jpeg);
            // Rewinds the stream after Save so the response sends the JPEG from its first byte.
            ms.Position = 0;
            var fsr = new FileStreamResult(ms, "image/jpeg");
            _logger.LogInformation("got the file stream");
            return fsr;
        }
        catch (Exception ex)
        {
            // A missing file, a file that is not an image or a zero-width image all end here as a
            // 400 carrying the exception text.
            return BadRequest(ex.Message);
        }
    }

    [HttpPost]
    [Route("getresult")]
    public IActionResult GetResult([FromBody] JsonElement request)
    {
        // The body must hold DocName, images (an array of temp file names), format (a Format enum
        // name) and quality (an integer). A missing property makes GetProperty throw, which
        // becomes a 400.
        try
        {
            _logger.LogInformation("getting a result");
            string docName = request.GetProperty("DocName").ToString();
            var images = request.GetProperty("images");
            // The images element is turned back into JSON text and deserialized as a string list;
            // a JSON null yields null, which the check below rejects.
            var imgs = JsonSerializer.Deserialize<List<string>>(images.ToString());
            // Enum.Parse is case-sensitive here and also accepts a numeric string.
            Format format = (Format)Enum.Parse(typeof(Format), request.GetProperty("format").ToString());
            // ToString on a JSON number returns its raw text, so 80 parses but 80.5 throws and
            // produces a 400.
            int quality = int.Parse(request.GetProperty("quality").ToString());

            if (imgs is null)
                return BadRequest("Нет изображений для формирования документа");

            return ImageProcessingHelper.GetResult(tempScanPath, imgs, docName, format, quality);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }
    [HttpPost]
    [Route("rotatepage")]
    public IActionResult RotatePage([FromBody] JsonElement request)
    {
        // There is no try/catch here, so a body that does not deserialize into RotateModel escapes
        // as an unhandled exception.
        var settings = JsonSerializer.Deserialize<RotateModel>(request.ToString());
        if (settings.Id == null)
        {
            return BadRequest("Отсутствует идентификатор сессии сканирования");
        }
        // Only the first id is rotated; an empty result name means the file was not found, which
        // produces a 400.
        string filename = ImageService.RotatePage(tempScanPath, settings.Id[0], settings.Angle);
        if (!string.IsNullOrEmpty(filename))
            return Ok(new { filename = filename });
        return BadRequest("Не найден файл результата сканирования");
    }

    [HttpPost]
    [Route("rotatedocument")]
    public IActionResult RotateDocument([FromBody] JsonElement request)
    {
        var settings = JsonSerializer.Deserialize<RotateModel>(request.ToString());
        // Every id in the list is rotated, and an empty list of resulting names produces a 400.
        List<string> listFileNames = ImageService.RotateDocument(tempScanPath, settings.Id, settings.Angle);
        if (listFileNames.Count > 0)
            return Ok(new { listFileNames = listFileNames });
        return BadRequest("Не найдены файлы результатов сканирования");
    }

    [HttpPost]
    [Route("create")]
    public IActionResult Create([FromBody] JsonElement request)
    {
        try
        {
            // Steps must run in this order: settings are read, options are added, the output name
            // is taken from those options, then the scanner is run.
            ScanSettings settings = ScanSettings.Deserialize(request.ToString());
            var sc = new Scanner(settings.SourceName, _logger);

            // Fills sc.Options; the batch or output-file option read below exists only after this
            // call.
            AddSourceOptions(sc, settings);

            DirectoryInfo directory = new DirectoryInfo(tempScanPath);

            string? tempFileName = null;
            if (settings.UseADF)
            {
                ScannerOption? opt = sc.Options.Where(o => o.Switch == "batch").FirstOrDefault();
                if (opt == null)
                {
                    throw new Exception("Не найден параметр batch ");
                }
                // The batch value is a full path ending in "_%d". Stripping the folder and turning
                // %d into ?? gives a name pattern for the numbered page files. For example,
                // "<temp>/abc_%d" becomes "abc_??". The Replace call only strips the folder when
                // the path uses '/' as its separator.
                tempFileName = opt.CurrentSetting.Replace(tempScanPath + "/", "").Replace("%d", "??");
            }
            else
            {
                ScannerOption opt = sc.Options.Where(o => o.Switch == "output-file").FirstOrDefault();
                // For a flatbed scan only the file name of the single output file is passed on.
                tempFileName = Path.GetFileName(opt.CurrentSetting);
            }
            _logger.LogInformation("start scan");
            var errors = new List<string>();
            // Scan fills errors with stderr lines and returns the process exit code.
            int exitCode = sc.Scan(settings.Format, ref errors);
            // The checks run in order and the first match returns. A busy device is checked before
            // the broader open-failure case so that it gets its own message.
            if (errors.Count > 0)
            {
                _logger.LogError("При сканировании были ошибки в stderr: " + String.Join(" | ", errors));

                if (errors.Any(err => err.Contains("open of device " + settings.SourceName + " failed: Error during device I/O")))
                {
                    return BadRequest("Не удалось получить изображение со сканера: " + settings.SourceName + ". " +
                                      "Не удалось получить доступ к сканеру. Возможно, он используется другим оператором. " +
                                      "Попробуйте еще раз ");
                }
                // An empty feeder is an error only when no page was scanned. If any "Scanned page"
                // line exists, the run falls through and the pages already taken are processed.
                if (errors.Any(err => err.Contains("Document feeder out of documents")))
                {
                    if (!errors.Any(err => err.Contains("Scanned page")))
                    {
                        return BadRequest("Не удалось получить изображение со сканера: " + "Проверьте наличие листов в лотке автоподатчика. ");
                    }
                }
                // Any other open failure for this device triggers SetConfigAuto, which is waited
                // on synchronously. The response is a 500 that carries the scanner list as a JSON
                // string, and that list may come from the one-minute cache.
                if (errors.Any(err => err.Contains("open of device " + settings.SourceName + " failed:")))
                {
                    string msg_set_config = SettingsHelper.SetConfigAuto().Result;
                    if (!string.IsNullOrEmpty(msg_set_config))
                    {
                        _logger.LogWarning(msg_set_config);
                    }
                    return StatusCode(500, new { message = "Выбранный сканер недоступен.", scanners = JsonConvert.SerializeObject(ScanImageScannerList()) });
                }
            }
            // The same errors list is passed again, and only the exit code of the second run is
            // checked below.
            if (exitCode == SANE_STATUS_INVAL)
            {
                exitCode = sc.Scan(settings.Format, ref errors);
            }

            // Any nonzero exit code left after the optional retry means no usable image, so the
            // request gets a 400.
            if (exitCode != 0)
            {
                return BadRequest("Не удалось получить изображение со сканера: " + settings.SourceName + ". " +
                                      "Не удалось получить изображение. ");
            }

            // Hands the temp folder, the file name or pattern and the settings to the helper,
            // which builds the response.
            return ImageProcessingHelper.ProcessScanResult(directory, tempFileName, settings, _logger);
        }
        catch (Exception ex)
        {
            // Logs the message, stack trace and inner message. The client receives only the
            // message.
            _logger.LogError($"Не удалось получить изображение со сканера: {ex.Message}{Environment.NewLine}StackTrace: {ex.StackTrace}{Environment.NewLine}InnerException: {ex.InnerException?.Message}");
            return BadRequest("Не удалось получить изображение со сканера: " + ex.Message);
        }
    }

    [HttpGet]
    [Route("checkalive")]
    public IActionResult CheckAlive()
    {
        try
        {
            // Each liveness check also purges old files from the temp folder; a failed delete
            // turns the check into a 400.
            DeleteOldImages();
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPost]
    [Route("clear/{id?}")]
    public IActionResult Clear(string id, [FromBody] JsonElement request)
    {
        try
        {
            if (!string.IsNullOrEmpty(id))
            {
                // The search uses the part of the id before its first '=' as a prefix. The filter
                // then keeps only files whose name before '=' equals it exactly. For id "abc=2",
                // "abc=1.jpg" is deleted but "abcd.jpg" and "abc.jpg" are kept.
                string[] filesToDelete = Directory.GetFiles(tempScanPath, (id.IndexOf('=') < 0 ? id : id.Substring(0, id.IndexOf('=')))  + "*");
                foreach (var file in filesToDelete.Where(f => Path.GetFileName(f).Split('=')[0] == id.Split('=')[0]))
                {
                    System.IO.File.Delete(file);
                }
            }
            else
            {
                var ids = JsonSerializer.Deserialize<List<string>>(request.ToString());
                foreach(var item in ids)
                {
                    // Each id in the body goes through the same prefix search and exact match
                    // before '=' as a single route id.
                    string[] filesToDelete = Directory.GetFiles(tempScanPath, (item.IndexOf('=') < 0 ? item : item.Substring(0, item.IndexOf('=')))  + "*");
                    foreach (var file in filesToDelete.Where(f => Path.GetFileName(f).Split('=')[0] == item.Split('=')[0]))
                    {
                        System.IO.File.Delete(file);
                    }
                }
            }
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpGet]
    [Route("getsourcelist")]
    public async Task<IActionResult> GetSourceList()
    {
        var settings = await SettingsHelper.GetSettingsModelDtoAsync();
        // In preset mode the configured device names are returned with keys "0", "1" and so on, in
        // list order. The scanimage list is refreshed on a background task, and the response does
        // not wait for it.
        if (settings.Type == SourceListType.Preset)
        {
            _ = Task.Run(() => _cache.Set("scanners", ScanImageScannerList(), TimeSpan.FromMinutes(1)));
            Dictionary<string, string> resDict = new Dictionary<string, string>();
            for (int i = 0; i < settings.Devices.Count; i++)
            {
                resDict.Add(i.ToString(), settings.Devices[i]);
            }

            return Ok(resDict);
        }

        // Otherwise the live scanimage list, or its cached copy, is returned.
        return GetScanListFromScanimage();
    }

    [HttpPost]
    [Route("getsourcelistall")]
    public IActionResult GetSourceListAll()
    {
        // Ignores the preset setting and always returns the scanimage list, cached for up to a
        // minute.
        return GetScanListFromScanimage();
    }

    [HttpPost]
    [Route("setscanners")]
    public async Task<IActionResult> SetScanners([FromBody] JsonElement request)
    {
        // The raw body text goes to SetConfigPreset; an empty returned message means success, and
        // any other message is logged and sent back with status 500.
        string msg = await SettingsHelper.SetConfigPreset(request.ToString());
        if (string.IsNullOrEmpty(msg))
        {
            return Ok("Сохранено");
        }
        _logger.LogError(msg);
        return StatusCode(500, msg);
    }
    #region Приватные методы

    /// <summary>
    /// Adds options to the scanner, always starting with resolution. A preset is used when its Name
    /// appears in the source name. Without a preset, a name that does not look like an eSCL network
    /// address gets its options parsed from the device output and returns early. An eSCL name
    /// without a preset falls through to the preset path with no preset, so the built-in defaults
    /// are used.
    /// </summary>
    void AddSourceOptions(Scanner scanner, ScanSettings settings)
    {
        _logger.LogInformation("scanner name is " + settings.SourceName);
        scanner.Options.Add(new ScannerOption()
        {
            Switch = "resolution",
            CurrentSetting = settings.Dpi
        });

        List<ScannerParams> scanners = ScannersSettings.Scanners;

        // The match is a case-insensitive substring test, and the first matching entry in list
        // order wins.
        ScannerParams? sp = scanners.FirstOrDefault(x => settings.SourceName.Contains(x.Name, StringComparison.OrdinalIgnoreCase));
        if (sp == null)
        {
            // Matches "escl:http" or "escl:https" followed by "://" and at least ten digits, dots
            // or colons.
            Regex esclRegex = new Regex("escl:http.*:\\/\\/[\\d.:]{10,}");
            if (!esclRegex.IsMatch(settings.SourceName))
            {
                _logger.LogInformation("get specific options");
                // An empty listing means the device could not be queried; the exception ends as a
                // 400 from Create.
                scanner.GetSpecificOptions(out string output);
                if (string.IsNullOrEmpty(output))
                {
                    throw new Exception("Scanner not available ");
                }
            // Captures an option named source, mode, duplex or any word ending in "size", its
            // values separated by '|', and the bracketed default. For "--mode Lineart|Gray|Color
            // [Color]" this gives optName "mode" and opts "Lineart|Gray|Color".
            Regex optionRegex = new Regex(@"(?<=--)(?<optName>source|mode|duplex|\w*size) (?<opts>[\w|\s\(\)-/]+)\s\[(?<default>[\w\s]+)]",
                                             RegexOptions.IgnoreCase);
                Dictionary<string, string[]> optionValues = new Dictionary<string, string[]>();
                foreach (Match match in optionRegex.Matches(output))
                {
                    // Add throws if the same option name is matched twice in the output.
                    optionValues.Add(match.Groups["optName"].Value, match.Groups["opts"].Value.Split('|'));
                    _logger.LogInformation("REGEX: " + match.Groups["optName"].Value + " : " + match.Groups["opts"].Value);
                }

                // The first option whose name contains "size" is set to A4. Otherwise x and y are
                // set to the A4 dimensions, 210 and 297.
                if (optionValues.Any(x => x.Key.Contains("size", StringComparison.InvariantCultureIgnoreCase)))
                    scanner.Options.Add(new ScannerOption()
                    {
                        Switch = optionValues.First(x => x.Key.Contains("size", StringComparison.InvariantCultureIgnoreCase)).Key,
                        CurrentSetting = "A4"
                    });
                else
                {
                    scanner.Options.Add(new ScannerOption() { Switch = "x", CurrentSetting = "210" });
                    scanner.Options.Add(new ScannerOption() { Switch = "y", CurrentSetting = "297" });
                }

                // Colour mode picks the first value starting with "col". Other modes pick one
                // starting with "gr", or failing that "mono". With Lineart|Gray|Color and a
                // non-colour mode, the result is "Gray". If no mode line was parsed, the indexer
                // throws and Create returns a 400.
                scanner.Options.Add(new ScannerOption()
                {
                    Switch = "mode",
                    CurrentSetting =
                        settings.Mode == ScanMode.Color
                            ? optionValues["mode"].FirstOrDefault(x => x.ToLower().StartsWith("col"))
                            : (optionValues["mode"].FirstOrDefault(x => x.ToLower().StartsWith("gr"))
                                ?? optionValues["mode"].FirstOrDefault(x => x.ToLower().StartsWith("mono")))
                });

                // Flatbed uses the first source value containing "lat" or "table", and writes to a
                // single file named by a new GUID.
                if (!settings.UseADF)
                {
                    scanner.Options.Add(new ScannerOption()
                    {
                        Switch = "source",
                        CurrentSetting = optionValues["source"].FirstOrDefault(x => x.ToLower().Contains("lat") || x.ToLower().Contains("table"))
                    });

                    scanner.Options.Add(new ScannerOption()
                    {
                        Switch = "output-file",
                        CurrentSetting = Path.Combine(tempScanPath, Guid.NewGuid().ToString())
                    });
                }
                else
                {
                    // The feeder writes numbered files named by a GUID plus "_%d"; Create later
                    // reads this value back to build its file pattern.
                    scanner.Options.Add(new ScannerOption() { Switch = "batch", CurrentSetting = Path.Combine(tempScanPath, Guid.NewGuid().ToString("N") + "_%d"), ThroughEquals = true });
                    switch (settings.ADFMode)
                    {
                        case ADFMode.Single:
                            // Single-sided feeder mode chooses a source named exactly "ADF" or
                            // "DP", or one containing "feeder".
                            scanner.Options.Add(new ScannerOption() { Switch = "source", CurrentSetting = optionValues["source"].FirstOrDefault(x => x == "ADF" || x == "DP" || x.ToLower().Contains("feeder")) });
                            break;
                        case ADFMode.Duplex:
                            // A device with its own duplex option gets the feeder source plus that
                            // option's first listed value. A device without one gets a source
                            // value containing "dupl" or "2-side".
                            if (optionValues.ContainsKey("duplex"))
                            {
                                scanner.Options.Add(new ScannerOption() { Switch = "source", CurrentSetting = optionValues["source"].FirstOrDefault(x => x == "ADF" || x == "DP" || x.ToLower().Contains("feeder")) });
                                scanner.Options.Add(new ScannerOption() { Switch = "duplex", CurrentSetting = optionValues["duplex"][0], ThroughEquals = true });
                            }
                            else
                                scanner.Options.Add(new ScannerOption() { Switch = "source", CurrentSetting = optionValues["source"].FirstOrDefault(x => x.ToLower().Contains("dupl") || x.ToLower().Contains("2-side")) });
                            break;
                        default:
                            throw new NotImplementedException("Unknown ADFMode at AddSourceType ");
                    }
                }

                _logger.LogInformation("scanner options:");
                foreach (var sc in scanner.Options)
                {
                    _logger.LogInformation(sc.Switch + " : " + sc.CurrentSetting);
                }
                // Returns here so the preset-based options below are not added on top of the
                // parsed ones.
                return;
            }
        }

        if (sp != null)
            _logger.LogInformation(" Selected predefined parameters is " + sp.Name);
        // When no preset exists, both values are the type's default, whose Key is null, which
        // selects the fallbacks below.
        var pageSize = sp?.PageSize ?? default;
        var duplex = sp?.Duplex ?? default;
        _logger.LogInformation($"pagesize = {pageSize}, duplex = {duplex}");
        _logger.LogInformation("pageSize.Key = " + pageSize.Key);
        if (pageSize.Key != null)
        {
            scanner.Options.Add(new ScannerOption()
            {
                Switch = pageSize.Key,
                CurrentSetting = pageSize.Value
            });
        }
        else
        {
            scanner.Options.Add(new ScannerOption() { Switch = "x", CurrentSetting = "210" });
            scanner.Options.Add(new ScannerOption() { Switch = "y", CurrentSetting = "297" });
        }

        // A preset Mode parameter maps the ScanMode name to the device's value, and a missing key
        // there throws. Without one, the enum name itself, such as "Color", is used.
        if (sp?.Parameters.ContainsKey("Mode") == true)
        {
            Parameter p = sp.Parameters["Mode"];
            scanner.Options.Add(new ScannerOption()
            {
                Switch = p.Name,
                CurrentSetting = p.PossibleValues[settings.Mode.ToString()]
            });
        }
        else
        {
            scanner.Options.Add(new ScannerOption()
            {
                Switch = "mode",
                CurrentSetting = settings.Mode.ToString()
            });
        }

        // A preset Source parameter maps the keys "Flatbed", "ADF" and "ADF Duplex" to device
        // values. Without it those literal names are sent.
        Parameter? sourceParam = null;
        if (sp?.Parameters.ContainsKey("Source") == true)
        {
            sourceParam = sp.Parameters["Source"];
        }

        // Flatbed uses a single GUID-named output file and returns before any feeder options are
        // added.
        if (!settings.UseADF)
        {
            if (sourceParam != null)
                scanner.Options.Add(new ScannerOption() { Switch = sourceParam.Name, CurrentSetting = sourceParam.PossibleValues["Flatbed"] });
            else
                scanner.Options.Add(new ScannerOption()
                {
                    Switch = "source",
                    CurrentSetting = "Flatbed"
                });

            scanner.Options.Add(new ScannerOption()
            {
                Switch = "output-file",
                CurrentSetting = Path.Combine(tempScanPath, Guid.NewGuid().ToString())
            });

            _logger.LogInformation("scanner options:");
            foreach (var sc in scanner.Options)
            {
                _logger.LogInformation(sc.Switch + " : " + sc.CurrentSetting);
            }

            return;
        }

        // Feeder scans write GUID-named files numbered through "_%d", in the same shape as the
        // parsed-options path.
        scanner.Options.Add(new ScannerOption() { Switch = "batch", CurrentSetting = Path.Combine(tempScanPath, Guid.NewGuid().ToString("N") + "_%d"), ThroughEquals = true });
        switch (settings.ADFMode)
        {
            case ADFMode.Single:
                if (sourceParam != null)
                    scanner.Options.Add(new ScannerOption()
                    {
                        Switch = sourceParam.Name,
                        CurrentSetting = sourceParam.PossibleValues["ADF"]
                    });
                else
                    scanner.Options.Add(new ScannerOption() { Switch = "source", CurrentSetting = "ADF" });
                break;
            case ADFMode.Duplex:
                // When the preset defines a duplex switch, the source is set to plain ADF and the
                // switch is added. Otherwise duplex is requested through the "ADF Duplex" source
                // value.
                if (duplex.Key != null)
                {
                    if (sourceParam != null)
                    {
                        scanner.Options.Add(new ScannerOption()
                        {
                            Switch = sourceParam.Name,
                            CurrentSetting = sourceParam.PossibleValues["ADF"]
                        });
                        scanner.Options.Add(new ScannerOption()
                        {
                            Switch = duplex.Key,
                            CurrentSetting = duplex.Value,
                            ThroughEquals = true
                        });
                    }
                    else
                    {
                        scanner.Options.Add(new ScannerOption() { Switch = "source", CurrentSetting = "ADF" });
                        scanner.Options.Add(new ScannerOption()
                        {
                            Switch = duplex.Key,
                            CurrentSetting = duplex.Value,
                            ThroughEquals = true
                        });
                    }
                }
                else
                {
                    if (sourceParam != null)
                        scanner.Options.Add(new ScannerOption()
                        {
                            Switch = sourceParam.Name,
                            CurrentSetting = sourceParam.PossibleValues["ADF Duplex"]
                        });
                    else
                        scanner.Options.Add(new ScannerOption()
                        {
                            Switch = "source",
                            CurrentSetting = "ADF Duplex"
                        });
                }
                break;
            default:
                throw new NotImplementedException("Unknown ADFMode at AddSourceType");
        }

        _logger.LogInformation("scanner options:");
        foreach (var sc in scanner.Options)
        {
            _logger.LogInformation(sc.Switch + " : " + sc.CurrentSetting);
        }


    }
    /// <summary>
    /// Deletes every file in the temp folder whose age in whole days is over two. TimeSpan.Days
    /// truncates, so a file 2 days and 23 hours old is kept.
    /// </summary>
    private void DeleteOldImages()
    {
        string[] filesToDelete = Directory.GetFiles(tempScanPath);
        foreach (var file in filesToDelete)
        {
            DateTime createtime = System.IO.File.GetCreationTime(file);
            int days = (DateTime.Now - createtime).Days;
            if (days > 2)
            {
                System.IO.File.Delete(file);
            }
        }
    }

    IActionResult GetScanListFromScanimage()
    {
        try
        {
            // A failure to run scanimage becomes a 500 carrying the exception message.
            return Ok(ScanImageScannerList());
        }
        catch (Exception ex)
        {
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Returns the cached dictionary instance when present. Otherwise it runs scanimage with a
    /// format of device name plus newline, and keys each non-empty line by its index. Output
    /// "a\nb\n" splits into "a", "b" and "", which gives {"0":"a","1":"b"}.
    /// </summary>
    private Dictionary<string, string> ScanImageScannerList()
    {
        Dictionary<string, string> resDict;
        if (_cache.TryGetValue("scanners", out resDict))
        {
            return resDict;
        }

        resDict = new Dictionary<string, string>();

        var ps = ScanImage.GetProc("-f %d%n");
        _logger.LogInformation("Environments to scanimage: " + JsonConvert.SerializeObject(ps.StartInfo.Environment));
        try
        {
            string errorData = "";
            // Stderr is collected through events while stdout is read to its end. Without this, a
            // full stderr buffer could block the process before stdout finishes.
            ps.ErrorDataReceived += (sender, e) => {
                errorData += e.Data;
            };

            ps.Start();
            ps.BeginErrorReadLine();

            var output = ps.StandardOutput.ReadToEnd().Split('\n');
            // WaitForExit without a timeout also waits for the asynchronous stderr handlers, so
            // errorData is complete when it is checked below.
            ps.WaitForExit();

            if (!string.IsNullOrEmpty(errorData))
            {
                _logger.LogError($"StandardError: {errorData}");
            }

            for (int i = 0; i < output.Length; i++)
            {
                if (!String.IsNullOrEmpty(output[i]))
                    resDict.Add(i.ToString(), output[i]);
            }
            // The fresh list is cached for one minute; later calls within that minute return this
            // same instance.
            _cache.Set("scanners", resDict, TimeSpan.FromMinutes(1));
            return resDict;
        }
        catch (Exception ex)
        {
            _logger.LogError($"При запуске '{ps.StartInfo.FileName}' произошла ошибка: {ex.Message}");
            // Rethrows after logging so callers turn the failure into their own error response.
            throw;
        }
        finally
        {
            // The process is disposed on both success and failure, after the output has been read.
            if (ps is not null)
                ps.Dispose();
        }
    }

    #endregion
}
