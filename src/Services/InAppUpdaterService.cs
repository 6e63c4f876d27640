using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CydeTec.Services
{
    /// <summary>
    /// Downloads an update with progress and replaces the running .exe with it.
    /// </summary>
    public class InAppUpdaterService
    {
        public static InAppUpdaterService Instance { get; } = new InAppUpdaterService();

        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Streams the update into the temporary folder under the URL's last segment and returns
        /// the file's path. Percent is 0 while the total size is unknown. An error status throws;
        /// a cancel deletes the partial file.
        /// </summary>
        public async Task<string> DownloadUpdateAsync(string url, IProgress<(long bytesReceived, long totalBytes, double percent, double speedBytesPerSecond)> progress, CancellationToken cancellationToken)
        {
            string fileName = Path.GetFileName(new Uri(url).LocalPath);
            string targetPath = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(fileName) ? "CydeTec_update.exe" : fileName);

            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            long totalBytes = response.Content.Headers.ContentLength ?? 0;

            try
            {
                var sw = Stopwatch.StartNew();
                using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var file = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                byte[] buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    double seconds = sw.Elapsed.TotalSeconds;
                    progress?.Report((received, totalBytes, totalBytes > 0 ? received * 100.0 / totalBytes : 0, seconds > 0 ? received / seconds : 0));
                }
                return targetPath;
            }
            catch (OperationCanceledException)
            {
                try { File.Delete(targetPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// The running .exe is locked, so a hidden script waits about 2 s for this process to
        /// close, copies the download over it, starts it and deletes itself. True once the script
        /// is started; the caller then shuts the program down.
        /// </summary>
        public static bool ApplyUpdateAndRestart(string downloadedFile)
        {
            try
            {
                string? exePath = Environment.ProcessPath;
                if (!File.Exists(downloadedFile) || string.IsNullOrEmpty(exePath)) return false;

                string scriptPath = Path.Combine(Path.GetTempPath(), "CydeTec_update_" + Guid.NewGuid().ToString("N") + ".cmd");
                File.WriteAllText(scriptPath,
                    "@echo off\r\n" +
                    "timeout /t 2 /nobreak > nul\r\n" +
                    $"copy /y \"{downloadedFile}\" \"{exePath}\" > nul\r\n" +
                    $"start \"\" \"{exePath}\"\r\n" +
                    "del \"%~f0\"\r\n");

                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{scriptPath}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
