/*
 * Posts scan requests to /api/scan/create for the test devices and inspects either the files saved
 * in the temp folder or the error answer.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Xunit;

namespace ScanService.Tests
{
    public class ScanTests : IClassFixture<ServiceFactory>
    {
        private readonly ServiceFactory _factory;
        private readonly HttpClient _client;

        public ScanTests(ServiceFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task Create_Flatbed_SavesOneColourA4Page()
        {
            string[] pages = await _factory.Scan(_client, ServiceFactory.ScanRequest("test:0", false));

            using var image = Image.FromFile(Path.Combine(_factory.TempPath, Assert.Single(pages)));
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            // A4 at the requested 100 dpi: 210 mm is 8.27 in, giving 826 px, and 297 mm is 11.69
            // in, giving 1169 px.
            Assert.Equal(new Size(826, 1169), image.Size);
            Assert.Equal(PixelFormat.Format24bppRgb, image.PixelFormat);
        }

        [Fact]
        public async Task Create_Feeder_SavesTenGreyPngPagesInPageOrder()
        {
            string[] pages = await _factory.Scan(_client, ServiceFactory.ScanRequest("test:0", true, "Gray", format: "Png"));

            // The first name ends in 1, and cutting that off leaves the batch prefix. The pages
            // must run prefix1 to prefix10, so prefix10 comes after prefix9, as the length-first
            // sort gives.
            string batch = pages[0][..^1];
            Assert.Equal(Enumerable.Range(1, 10).Select(n => batch + n), pages);
            foreach (var page in pages)
            {
                byte[] png = File.ReadAllBytes(Path.Combine(_factory.TempPath, page));
                // Bytes 1 to 3 of the signature are the letters PNG. Byte 25 is reached after 8
                // signature bytes, then 4 each for chunk length, chunk type, width and height,
                // then 1 for bit depth.
                Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
                Assert.Equal(0, png[25]); // IHDR colour type 0: greyscale
            }
        }

        [Fact]
        public async Task Create_PredefinedScannerDuplex_ScansTheFeeder()
        {
            string[] pages = await _factory.Scan(_client, ServiceFactory.ScanRequest("test:1", true, adfMode: "Duplex"));
            // test:1 has its own entry in ScannersSettings; duplex feeding must still give all ten
            // feeder pages.
            Assert.Equal(10, pages.Length);
        }

        [Fact]
        public async Task Create_UnlistedDeviceThatDoesNotAnswer_Answers400()
        {
            var response = await _client.PostAsync("/api/scan/create", ServiceFactory.Json(ServiceFactory.ScanRequest("test:7", false)));

            Assert.Equal(400, (int)response.StatusCode);
            // The body carries scanimage's error text and ends in a space, so it must match
            // character for character.
            Assert.Equal("Не удалось получить изображение со сканера: Scanner not available ", await response.Content.ReadAsStringAsync());
        }
    }
}
