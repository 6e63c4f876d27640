using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using CydeTec.Models;

namespace CydeTec.Services
{
    /// <summary>
    /// Reads the update feed and tells whether it offers a version above the running one.
    /// </summary>
    public class UpdateCheckerService
    {
        private const string UpdateFeedUrl = "https://zenrelix.example/api/update.json";
        private const string DownloadPageUrl = "https://zenrelix.example/descargas";

        public static UpdateCheckerService Instance { get; } = new UpdateCheckerService();

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private readonly HttpClient _httpClient;

        private UpdateCheckerService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "CydeTec/" + CurrentVersion);
            _httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true
            };
        }

        /// <summary>
        /// The program assembly's version as major.minor.build.
        /// </summary>
        public static string CurrentVersion => (typeof(UpdateCheckerService).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

        /// <summary>
        /// A null url reads the program's update feed. Network, HTTP and JSON errors throw, so the
        /// caller decides whether to show them.
        /// </summary>
        public async Task<(bool hasUpdate, UpdateInfo? info)> CheckForUpdatesAsync(string? url)
        {
            string json = await _httpClient.GetStringAsync(url ?? UpdateFeedUrl);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, _jsonOptions);

            bool hasUpdate = info != null
                && Version.TryParse(info.LatestVersion, out var latest)
                && latest > Version.Parse(CurrentVersion);
            return (hasUpdate, info);
        }

        /// <summary>
        /// Opens the download for this architecture in the browser, or the download page when the
        /// feed gave none.
        /// </summary>
        public static void OpenDownloadPage(UpdateInfo info)
        {
            try
            {
                string url = info.GetDownloadUrlForCurrentArch();
                Process.Start(new ProcessStartInfo
                {
                    FileName = string.IsNullOrWhiteSpace(url) ? DownloadPageUrl : url,
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
