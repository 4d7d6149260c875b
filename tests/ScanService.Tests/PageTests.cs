/*
 * Drives the page endpoints over HTTP against the service that ServiceFactory hosts: thumbnails,
 * rotating one page or many, building a PDF or zip, clearing pages, and the age-based cleanup of
 * checkalive. Most tests first scan the feeder of test:0, then work on the returned names. They
 * check both the answers and the files left in the temp folder. All tests in the class share one
 * factory, and so one temp folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

using PdfSharp.Pdf.IO;

using Xunit;

namespace ScanService.Tests
{
    public class PageTests : IClassFixture<ServiceFactory>
    {
        private readonly ServiceFactory _factory;
        private readonly HttpClient _client;

        public PageTests(ServiceFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        /// <summary>
        /// Scans the feeder of test:0, which these tests expect to give at least ten pages, and
        /// returns their names in page order.
        /// </summary>
        private Task<string[]> ScanFeeder(string format = "Jpeg")
        {
            return _factory.Scan(_client, ServiceFactory.ScanRequest("test:0", true, format: format));
        }

        /// <summary>
        /// Posts raw JSON to /api/scan/&lt;route&gt; and returns the status code with the body
        /// text, so error answers can be compared as a pair.
        /// </summary>
        private async Task<(int Status, string Body)> Post(string route, string json)
        {
            var response = await _client.PostAsync("/api/scan/" + route, ServiceFactory.Json(json));
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Rotates one page, requires 200, and returns the new name from the filename property.
        /// </summary>
        private async Task<string> Rotate(string id, int angle)
        {
            var (status, body) = await Post("rotatepage", $"{{\"Id\":[\"{id}\"],\"Angle\":{angle}}}");
            Assert.Equal(200, status);
            return JsonDocument.Parse(body).RootElement.GetProperty("filename").GetString();
        }

        private bool Exists(string id) => File.Exists(Path.Combine(_factory.TempPath, id));

        // The id that leads to a copy of the page in a folder beside the temp folder.
        private string CopyOutside(string page)
        {
            string outside = Path.Combine(Directory.CreateTempSubdirectory("outside").FullName, "page");
            File.Copy(Path.Combine(_factory.TempPath, page), outside);
            // The result climbs out of TempPath, for example ../outside…/page; the tests expect
            // requests using it to be refused with 400.
            return Path.GetRelativePath(_factory.TempPath, outside);
        }

        [Fact]
        public async Task Thumbnail_Is300PxWideInThePagesProportion()
        {
            string page = (await ScanFeeder())[0];

            var response = await _client.GetAsync("/api/scan/getthumbnail/" + page);
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
            using var thumbnail = Image.FromStream(await response.Content.ReadAsStreamAsync());
            // The width is 300 and the height keeps the ratio of the 826×1169 scan: 300*1169/826
            // is 424 in integer division.
            Assert.Equal(new Size(300, 300 * 1169 / 826), thumbnail.Size);

            // An unknown id gives 400.
            Assert.Equal(400, (int)(await _client.GetAsync("/api/scan/getthumbnail/missing")).StatusCode);
        }

        [Fact]
        public async Task RotatePage_TurnsClockwiseUnderANewName()
        {
            // Png keeps pixels exact, so the magenta mark survives; JPEG compression could change
            // its colour.
            string page = (await ScanFeeder("Png"))[0];
            string path = Path.Combine(_factory.TempPath, page);
            string outside = CopyOutside(page);
            // A mark in the top left corner shows which way the page turns.
            int mark = Color.Magenta.ToArgb();
            // Copying into a new Bitmap releases the file that Image.FromFile holds open, so the
            // marked copy can be saved over it.
            Bitmap marked;
            using (var scanned = Image.FromFile(path))
                marked = new Bitmap(scanned);
            marked.SetPixel(0, 0, Color.Magenta);
            marked.Save(path, ImageFormat.Png);
            marked.Dispose();

            string turned = await Rotate(page, 90);
            Assert.StartsWith(page + "=", turned);
            Assert.False(Exists(page));
            using (var image = new Bitmap(Path.Combine(_factory.TempPath, turned)))
            {
                // A 90° clockwise turn swaps the sides to 1169×826 and moves the top-left pixel to
                // the top right, at x = 1169 − 1 = 1168.
                Assert.Equal(new Size(1169, 826), image.Size);
                Assert.Equal(mark, image.GetPixel(1168, 0).ToArgb());
            }
            // -90 is 270: turning back brings the mark back.
            using (var back = new Bitmap(Path.Combine(_factory.TempPath, await Rotate(turned, -90))))
                Assert.Equal(mark, back.GetPixel(0, 0).ToArgb());

            // A body without Id, an unknown id, and an id leading outside the temp folder each
            // give 400, and the file outside must still exist afterwards.
            Assert.Equal((400, "Отсутствует идентификатор сессии сканирования"), await Post("rotatepage", "{\"Angle\":90}"));
            Assert.Equal((400, "Не найден файл результата сканирования"), await Post("rotatepage", "{\"Id\":[\"missing\"],\"Angle\":90}"));
            Assert.Equal((400, "Не найден файл результата сканирования"), await Post("rotatepage", $"{{\"Id\":[\"{outside}\"],\"Angle\":90}}"));
            Assert.True(Exists(outside));
        }

        [Fact]
        public async Task RotateDocument_TurnsEveryPageFound()
        {
            // Three pages plus an unknown id: the unknown one is skipped rather than failing the
            // request.
            string[] pages = (await ScanFeeder()).Take(3).ToArray();

            var (status, body) = await Post("rotatedocument", JsonSerializer.Serialize(new { Id = pages.Append("missing"), Angle = 180 }));
            Assert.Equal(200, status);
            var names = JsonDocument.Parse(body).RootElement.GetProperty("listFileNames").EnumerateArray().Select(n => n.GetString()).ToArray();
            // Each new name keeps its page's name before '=', in request order.
            Assert.Equal(pages, names.Select(n => n.Split('=')[0]));
            Assert.All(names, n => Assert.True(Exists(n)));

            // When no page is found at all, the answer is 400 with the plural not-found message.
            Assert.Equal((400, "Не найдены файлы результатов сканирования"), await Post("rotatedocument", "{\"Id\":[\"missing\"],\"Angle\":180}"));
        }

        [Fact]
        public async Task GetResult_BuildsPdfOrZipInTheGivenOrder()
        {
            string[] pages = await ScanFeeder();
            // System.Text.Json writes the anonymous members as named, so the body has DocName,
            // images, format and quality.
            string request(string format, params string[] images) =>
                JsonSerializer.Serialize(new { DocName = "doc", images, format, quality = 50 });

            // Pages go in as 2, 0, 1 to show that the output follows the request order, not the
            // scan order.
            var pdf = await _client.PostAsync("/api/scan/getresult", ServiceFactory.Json(request("Pdf", pages[2], pages[0], pages[1])));
            Assert.Equal("doc.pdf", pdf.Content.Headers.ContentDisposition.FileName);
            using (var document = PdfReader.Open(await pdf.Content.ReadAsStreamAsync(), PdfDocumentOpenMode.Import))
                Assert.Equal(3, document.PageCount);

            var zip = await _client.PostAsync("/api/scan/getresult", ServiceFactory.Json(request("Jpeg", pages[2], pages[0], pages[1])));
            Assert.Equal("doc.zip", zip.Content.Headers.ContentDisposition.FileName);
            using (var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync()))
            {
                // Entries are numbered by position, whatever the source names are.
                Assert.Equal(new[] { "doc_1.jpg", "doc_2.jpg", "doc_3.jpg" }, archive.Entries.Select(e => e.Name));
                using var first = Image.FromStream(archive.Entries[0].Open());
                Assert.Equal(ImageFormat.Jpeg, first.RawFormat);
            }

            // One unknown page, or a path leading out of the temp folder, fails the whole request
            // with 400.
            Assert.Equal(400, (await Post("getresult", request("Pdf", pages[0], "missing"))).Status);
            Assert.Equal(400, (await Post("getresult", request("Pdf", CopyOutside(pages[0])))).Status);
        }

        [Fact]
        public async Task Clear_DeletesEveryVersionOfThePageAndNoOtherPage()
        {
            string[] pages = await ScanFeeder();
            // A second file with the same name before '=' stands for an older version of the page.
            File.Copy(Path.Combine(_factory.TempPath, pages[0]), Path.Combine(_factory.TempPath, pages[0] + "=old"));
            string turned = await Rotate(pages[0], 90);

            // The route id is the rotated name; every file whose name before '=' is pages[0] must
            // go.
            Assert.Equal(200, (await Post("clear/" + turned, "[]")).Status);
            Assert.False(Exists(turned) || Exists(pages[0] + "=old"));
            // pages[0] ends in 1 and pages[9] in 10, so pages[9] begins with the whole of
            // pages[0]; its surviving shows the match stops at '=' rather than being a plain
            // prefix test.
            Assert.True(Exists(pages[9]));

            // A JSON list in the body clears several pages. pages[1..3] is pages[1] and pages[2],
            // and the answer body is empty.
            Assert.Equal((200, ""), await Post("clear", JsonSerializer.Serialize(pages[1..3])));
            Assert.False(Exists(pages[1]) || Exists(pages[2]));
            Assert.True(Exists(pages[3]));
        }

        [Fact]
        public async Task CheckAlive_DeletesFilesOlderThanTwoDays()
        {
            string old = Path.Combine(_factory.TempPath, "old"), recent = Path.Combine(_factory.TempPath, "recent");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            // Only old is backdated, by three days; recent keeps the current time, inside the
            // two-day limit.
            File.SetCreationTime(old, DateTime.Now.AddDays(-3));

            Assert.Equal(200, (int)(await _client.GetAsync("/api/scan/checkalive")).StatusCode);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
    }
}
