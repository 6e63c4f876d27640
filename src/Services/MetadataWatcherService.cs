using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace CydeTec.Services
{
    /// <summary>
    /// Watches the "now playing" text file and sends each new title to the streaming server's
    /// admin interface (Icecast2 or SHOUTcast v1). It never throws; every result goes out through
    /// MetadataStatusChanged.
    /// </summary>
    public class MetadataWatcherService : IDisposable
    {
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private readonly object _lock = new object();
        private FileSystemWatcher? _watcher;
        private Func<(string host, int port, string mount, string password, string serverType)>? _getServerInfo;
        private string _lastSong = "";

        /// <summary>
        /// (song, ok, message), raised on the thread that sent.
        /// </summary>
        public event Action<string, bool, string>? MetadataStatusChanged;

        /// <summary>
        /// The callback is asked at each send, so edits to the server fields apply at once.
        /// </summary>
        public void StartWatching(string filePath, Func<(string host, int port, string mount, string password, string serverType)> getServerInfo)
        {
            StopWatching();
            _getServerInfo = getServerInfo;

            string fullPath = Path.GetFullPath(filePath);
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPath)!, Path.GetFileName(fullPath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName
            };
            watcher.Changed += OnFileChanged;
            watcher.Created += OnFileChanged;
            watcher.Renamed += OnFileChanged;
            watcher.EnableRaisingEvents = true;
            lock (_lock)
            {
                _watcher = watcher;
            }
        }

        /// <summary>
        /// Sends the file's title now, even when it is the one sent last. Does nothing when the
        /// path is blank or missing or StartWatching has not given a callback yet.
        /// </summary>
        public async Task ForceSendCurrentMetadataAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || _getServerInfo == null) return;

            string? song = await ReadSongAsync(filePath);
            if (song == null) return;
            lock (_lock)
            {
                _lastSong = song;
            }
            await SendSongAsync(song);
        }

        private async void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            string? song = await ReadSongAsync(e.FullPath);
            if (song == null) return;

            // Un mismo guardado dispara varios eventos: solo se envía un título nuevo
            lock (_lock)
            {
                if (song == _lastSong) return;
                _lastSong = song;
            }
            await SendSongAsync(song);
        }

        /// <summary>
        /// The first non-blank line, trimmed; null when there is none. Retries briefly while the
        /// writer still holds the file.
        /// </summary>
        private static async Task<string?> ReadSongAsync(string filePath)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var reader = new StreamReader(stream);
                    string? line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line)) return line.Trim();
                    }
                    return null;
                }
                catch (IOException)
                {
                    await Task.Delay(100);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        private async Task SendSongAsync(string song)
        {
            var getServerInfo = _getServerInfo;
            if (getServerInfo == null) return;

            try
            {
                var (host, port, mount, password, serverType) = getServerInfo();
                string baseUrl = $"http://{FFmpegProcessEngine.CleanHost(host)}:{port}";
                string encodedSong = Uri.EscapeDataString(song);

                using var request = new HttpRequestMessage();
                if (serverType.Equals("Icecast2", StringComparison.OrdinalIgnoreCase))
                {
                    string mnt = "/" + (mount ?? "").Trim().TrimStart('/');
                    var (user, pass, _) = FFmpegProcessEngine.SplitCredentials(password, "source");
                    request.RequestUri = new Uri($"{baseUrl}/admin/metadata?mount={Uri.EscapeDataString(mnt)}&mode=updinfo&charset=UTF-8&song={encodedSong}");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass)));
                }
                else
                {
                    // SHOUTcast v1 solo acepta peticiones de admin.cgi con un User-Agent de navegador
                    request.RequestUri = new Uri($"{baseUrl}/admin.cgi?pass={Uri.EscapeDataString(password ?? "")}&mode=updinfo&song={encodedSong}");
                    request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; CydeTec)");
                }

                using var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    MetadataStatusChanged?.Invoke(song, true, $"Metadata enviada al servidor: \"{song}\"");
                }
                else
                {
                    MetadataStatusChanged?.Invoke(song, false, $"El servidor rechazó la metadata (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).");
                }
            }
            catch (Exception ex)
            {
                MetadataStatusChanged?.Invoke(song, false, "No se pudo enviar la metadata: " + ex.Message);
            }
        }

        private void StopWatching()
        {
            lock (_lock)
            {
                if (_watcher == null) return;
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        public void Dispose()
        {
            StopWatching();
        }
    }
}
