/*
 * Checks the scanner list endpoints and the saved preset, read back through SettingsHelper. It
 * also checks the fallback when a requested device cannot be reached: the answer lists all
 * devices, and the settings return to Auto.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

using ScanService.Helpers;
using ScanService.Models;

using Xunit;

namespace ScanService.Tests
{
    // Every test that changes ScanListSettings.json (one file in the working folder) stands here, so they never run at once.
    public class SettingsTests : IClassFixture<ServiceFactory>
    {
        /// <summary>
        /// The answer of the source endpoints when every device is shown: a JSON object keyed by
        /// position.
        /// </summary>
        private const string AllDevices = "{\"0\":\"test:0\",\"1\":\"test:1\"}";
        private readonly HttpClient _client;

        public SettingsTests(ServiceFactory factory)
        {
            _client = factory.CreateClient();
            // xUnit builds a new instance for each test, so every test starts with no settings
            // file, and the source list falls back to all devices.
            File.Delete(SettingsHelper.ConfigFileName);
        }

        [Fact]
        public async Task SourceList_WithoutSettingsFile_ListsScanimageDevices()
        {
            Assert.Equal(AllDevices, await _client.GetStringAsync("/api/scan/getsourcelist"));
        }

        [Fact]
        public async Task SetScanners_SavesPresetThatSourceListAnswers()
        {
            // Saving a preset answers with the saved message and writes Type Preset with the given
            // device.
            var response = await _client.PostAsync("/api/scan/setscanners", ServiceFactory.Json("[\"test:1\"]"));
            Assert.Equal("Сохранено", await response.Content.ReadAsStringAsync());

            var saved = await SettingsHelper.GetSettingsModelDtoAsync();
            Assert.Equal(SourceListType.Preset, saved.Type);
            Assert.Equal(new[] { "test:1" }, saved.Devices);
            Assert.Equal("{\"0\":\"test:1\"}", await _client.GetStringAsync("/api/scan/getsourcelist"));
        }

        [Fact]
        public async Task SourceListAll_ListsEveryDeviceWhateverThePreset()
        {
            await _client.PostAsync("/api/scan/setscanners", ServiceFactory.Json("[\"test:1\"]"));
            // Posted with no body; the test:1 preset is ignored and both devices come back.
            var response = await _client.PostAsync("/api/scan/getsourcelistall", null);
            Assert.Equal(AllDevices, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Create_RefusedEsclDevice_Answers500WithDevicesAndSetsAuto()
        {
            await _client.PostAsync("/api/scan/setscanners", ServiceFactory.Json("[\"test:1\"]"));
            // A preset is saved first, so the test can show that the failed scan switches it back
            // to Auto.
            var response = await _client.PostAsync("/api/scan/create", ServiceFactory.Json(ServiceFactory.ScanRequest("escl:http:://1234567890", false)));

            Assert.Equal(500, (int)response.StatusCode);
            var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal("Выбранный сканер недоступен.", body.GetProperty("message").GetString());
            // scanners holds the device list as a JSON string rather than as a nested object.
            Assert.Equal(AllDevices, body.GetProperty("scanners").GetString());
            Assert.Equal(SourceListType.Auto, (await SettingsHelper.GetSettingsModelDtoAsync()).Type);
        }
    }
}
