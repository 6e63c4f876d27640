/*
 * Drives the metadata watcher against a local admin server that records each request's URL,
 * Authorization header and user agent. Server settings come from the callback given to
 * StartWatching. A forced send is expected to reach a server only once watching has started. The
 * tests cover a changed title going to Icecast and being resent, the Shoutcast admin.cgi form, and
 * failures from a refusing or closed server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using CydeTec.Services;
using Xunit;

namespace CydeTec.Tests
{
    public class MetadataWatcherTests
    {
        /// <summary>
        /// A server that records each request's URL and headers and answers with the given status.
        /// </summary>
        private static LocalHttpServer AdminServer(BlockingCollection<(string url, string? auth, string? agent)> requests, int status = 200) =>
            new LocalHttpServer(async context =>
            {
                // RawUrl keeps the query exactly as it was escaped on the wire, so the tests can
                // compare the encoding itself.
                requests.Add((context.Request.RawUrl!, context.Request.Headers["Authorization"], context.Request.UserAgent));
                await LocalHttpServer.Reply(context, "OK", status);
            });

        private static string NowPlayingFile(string content)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory("nowplaying").FullName, "nowplaying.txt");
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public async Task NewTitleInTheWatchedFileIsSentToIcecastAndResentOnStreamStart()
        {
            var requests = new BlockingCollection<(string url, string? auth, string? agent)>();
            var results = new BlockingCollection<(string song, bool ok)>();
            using var server = AdminServer(requests);
            int port = new Uri(server.Url).Port;
            // The file starts with an older title, so the later write is a change for the watcher
            // to pick up.
            string file = NowPlayingFile("Tema anterior\n");
            using var watcher = new MetadataWatcherService();
            watcher.MetadataStatusChanged += (song, ok, _) => results.Add((song, ok));

            // The host is given as a URL with scheme and trailing slash, the mount without a
            // leading slash, and the password as user:password. The request is expected at mount
            // /stream with Basic credentials built from the whole password string.
            watcher.StartWatching(file, () => ("http://127.0.0.1/", port, "stream", "dj1:se cret", "Icecast2"));
            // The title is expected to be the first non-empty line, trimmed: Artista & Banda -
            // Canción, with the line after it ignored.
            File.WriteAllText(file, "\n  Artista & Banda - Canción  \nsiguiente\n");

            Assert.True(requests.TryTake(out var request, 10000));
            Assert.StartsWith("/admin/metadata?", request.url);
            Assert.Contains("mount=%2Fstream", request.url);
            Assert.Contains("mode=updinfo", request.url);
            // Parsing the query as UTF-8 checks that the accented letter and the ampersand were
            // escaped, not split into another parameter.
            var query = System.Web.HttpUtility.ParseQueryString(new Uri(new Uri(server.Url), request.url).Query, Encoding.UTF8);
            Assert.Equal("UTF-8", query["charset"]);
            Assert.Equal("Artista & Banda - Canción", query["song"]);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("dj1:se cret")), request.auth);
            Assert.True(results.TryTake(out var result, 5000));
            Assert.Equal(("Artista & Banda - Canción", true), result);

            // Sin cambios en el archivo, el envío forzado repite el título actual
            await watcher.ForceSendCurrentMetadataAsync(file);
            Assert.True(requests.TryTake(out var again, 5000));
            Assert.Contains("song=" + Uri.EscapeDataString("Artista & Banda - Canción"), again.url);
            // Los varios eventos de un mismo guardado envían el título una sola vez
            Assert.False(requests.TryTake(out _, 500));
        }

        [Fact]
        public async Task ShoutcastFormCarriesThePasswordAndABrowserAgent()
        {
            var requests = new BlockingCollection<(string url, string? auth, string? agent)>();
            using var server = AdminServer(requests);
            string file = NowPlayingFile("Locutor en vivo");
            using var watcher = new MetadataWatcherService();

            // Before StartWatching there are no server settings, so this forced send is expected
            // to make no request.
            await watcher.ForceSendCurrentMetadataAsync(file);
            Assert.Empty(requests);

            // For Shoutcast the host is bare and the mount empty. The password is expected in the
            // query, escaped as p%40ss, and not in a header.
            watcher.StartWatching(file, () => ("127.0.0.1", new Uri(server.Url).Port, "", "p@ss", "Shoutcast"));
            await watcher.ForceSendCurrentMetadataAsync(file);

            Assert.True(requests.TryTake(out var request, 5000));
            Assert.Equal("/admin.cgi?pass=p%40ss&mode=updinfo&song=Locutor%20en%20vivo", request.url);
            Assert.Contains("Mozilla", request.agent);
        }

        [Fact]
        public async Task RefusedOrUnreachableServerReportsFailure()
        {
            var requests = new BlockingCollection<(string url, string? auth, string? agent)>();
            using var refusing = AdminServer(requests, 401);
            string file = NowPlayingFile("Tema");
            var results = new List<(bool ok, string message)>();
            using var watcher = new MetadataWatcherService();
            watcher.MetadataStatusChanged += (_, ok, message) => results.Add((ok, message));

            // A second StartWatching switches the settings callback from the server answering 401
            // to a port with nothing listening, and each is tried by one forced send.
            watcher.StartWatching(file, () => ("127.0.0.1", new Uri(refusing.Url).Port, "/stream", "x", "Icecast2"));
            await watcher.ForceSendCurrentMetadataAsync(file);
            int closedPort = TestSupport.FreePort();
            watcher.StartWatching(file, () => ("127.0.0.1", closedPort, "/stream", "x", "Icecast2"));
            await watcher.ForceSendCurrentMetadataAsync(file);

            // One failure event per attempt is expected, and the first one's message must carry
            // the HTTP status 401.
            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.False(r.ok));
            Assert.Contains("401", results[0].message);
        }
    }
}
