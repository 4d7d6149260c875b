/*
 * Hosts the whole service in memory for the test classes and offers helpers to build and send scan
 * requests.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

using Xunit;

namespace ScanService.Tests
{
    // The service with TempPath in a fresh temp folder; scanimage reads the stand-in scanner (SANE_CONFIG_DIR).
    public class ServiceFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Created once per factory, so each test class that uses it as a fixture gets its own
        /// folder.
        /// </summary>
        public string TempPath { get; } = Directory.CreateTempSubdirectory("scan").FullName;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Overrides the service's TempPath setting, so scans and page files land in that
            // folder.
            builder.UseSetting("TempPath", TempPath);
        }

        public static string ScanRequest(string source, bool adf, string mode = "Color", string adfMode = "Single", string format = "Jpeg")
        {
            // bool.ToString gives True or False, and lowercasing turns them into JSON literals.
            // Dpi is always sent as the string "100".
            return $"{{\"SourceName\":\"{source}\",\"Dpi\":\"100\",\"Mode\":\"{mode}\",\"UseADF\":{adf.ToString().ToLower()},\"ADFMode\":\"{adfMode}\",\"Format\":\"{format}\"}}";
        }

        public static StringContent Json(string json)
        {
            // A null encoding means UTF-8.
            return new StringContent(json, null, "application/json");
        }

        public async Task<string[]> Scan(HttpClient client, string request)
        {
            var response = await client.PostAsync("/api/scan/create", Json(request));
            // Fails the test unless the scan answers 200, then reads the page names.
            Assert.Equal(200, (int)response.StatusCode);
            return await response.Content.ReadFromJsonAsync<string[]>();
        }
    }
}
