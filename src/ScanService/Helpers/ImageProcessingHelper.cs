/*
 * Turns the files of a scan into HTTP results. ProcessScanResult lists the page files a scan left
 * in the temp folder. GetResult later takes a chosen list of those names and packs them into one
 * download. GetResult sends every page through Encode, which loads the file with System.Drawing
 * and re-encodes it in memory, so the stored files keep the format they were scanned in. A PDF
 * gets one page per picture, each page sized to its picture; the other formats give a zip with one
 * entry per picture, and both answers are built in memory as byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using PdfSharp.Drawing;
using PdfSharp.Pdf;

using ScanService.Models;

namespace ScanService.Helpers
{
    public static class ImageProcessingHelper
    {
        // The pages of one scan: the output file, or NAME_1 … NAME_N of a feeder batch, in page order.
        public static IActionResult ProcessScanResult(DirectoryInfo directory, string tempFileName, ScanSettings settings, ILogger logger)
        {
            // GetFiles takes tempFileName as a search pattern. Sorting by length first puts
            // numbered pages in numeric order, NAME_1, NAME_2, NAME_10, where a plain ordinal sort
            // would give NAME_1, NAME_10, NAME_2.
            List<string> files = directory.GetFiles(tempFileName).Select(f => f.Name)
                .OrderBy(name => name.Length).ThenBy(name => name, StringComparer.Ordinal).ToList();
            logger.LogInformation($"{settings.SourceName}: {files.Count} page(s) scanned");
            // No match gives 400 with the not-found message; otherwise 200 with the bare file
            // names, which later requests send back as page ids.
            if (files.Count == 0)
                return new BadRequestObjectResult("Не найден файл результата сканирования");
            return new OkObjectResult(files);
        }

        public static IActionResult GetResult(string tempPath, List<string> imgs, string docName, Format format, int quality)
        {
            var output = new MemoryStream();
            // Only Pdf builds a document; every other format falls through to the zip below.
            if (format == Format.Pdf)
            {
                using var document = new PdfDocument();
                // Path.GetFileName keeps only the last part of each name, so an id such as
                // ../other/page is looked up as page inside tempPath. Pdf takes Encode's JPEG
                // branch, so quality also sets how large the PDF is.
                foreach (var img in imgs)
                {
                    using XImage image = XImage.FromStream(Encode(Path.Combine(tempPath, Path.GetFileName(img)), format, quality));
                    PdfPage page = document.AddPage();
                    // The page takes the picture's size in points, so the picture drawn at 0,0
                    // fills the page exactly.
                    page.Width = XUnit.FromPoint(image.PointWidth);
                    page.Height = XUnit.FromPoint(image.PointHeight);
                    using XGraphics gfx = XGraphics.FromPdfPage(page);
                    gfx.DrawImage(image, 0, 0);
                }
                // false leaves output open, which the ToArray call below still needs.
                document.Save(output, false);
                return new FileContentResult(output.ToArray(), "application/pdf") { FileDownloadName = docName + ".pdf" };
            }

            // JPEG, PNG and TIFF hold one picture a file: one file a page, in a zip.
            string ext = format == Format.Jpeg ? "jpg" : format.ToString().ToLower();
            // leaveOpen true keeps output usable after the archive is disposed, and the archive
            // writes its central directory on dispose, so ToArray must come after this block.
            // Entries are named by position, doc_1.jpg, doc_2.jpg and so on, not after the scan
            // files; Tiff gives .tiff.
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                for (int i = 0; i < imgs.Count; i++)
                {
                    using Stream entry = zip.CreateEntry($"{docName}_{i + 1}.{ext}").Open();
                    Encode(Path.Combine(tempPath, Path.GetFileName(imgs[i])), format, quality).CopyTo(entry);
                }
            }
            return new FileContentResult(output.ToArray(), "application/zip") { FileDownloadName = docName + ".zip" };
        }

        // The picture in the given format; JPEG (also for PDF pages) at the given quality.
        private static MemoryStream Encode(string path, Format format, int quality)
        {
            var ms = new MemoryStream();
            using (Image image = Image.FromFile(path))
            {
                if (format == Format.Png || format == Format.Tiff)
                {
                    image.Save(ms, format == Format.Png ? ImageFormat.Png : ImageFormat.Tiff);
                }
                else
                {
                    // Pdf lands here too. First throws if GDI+ offers no JPEG encoder; quality is
                    // on the GDI+ JPEG scale of 0 to 100.
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using var parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                    image.Save(ms, jpeg, parameters);
                }
            }
            // Rewinds so that XImage.FromStream and CopyTo read from the first byte instead of
            // finding the stream at its end.
            ms.Position = 0;
            return ms;
        }
    }
}
