/*
 * Exercises the update checker and the in-app downloader against a LocalHttpServer that answers
 * each request with a handler-written reply on a local URL. The check tests serve feed JSON and
 * assert on the version comparison, the parsed fields and the per-architecture download URL. The
 * download tests stream bytes and watch progress through a recorder that runs on the reporting
 * thread, and one of them cancels from inside a report.
 */
using CydeTec.Services;
using Xunit;

namespace CydeTec.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Records every report on the reporting thread, unlike Progress&lt;T&gt;.
        /// </summary>
        private sealed class Reports : IProgress<(long bytesReceived, long totalBytes, double percent, double speedBytesPerSecond)>
        {
            /// <summary>
            /// Reports are kept in arrival order, so [^1] is the last one the downloader sent.
            /// </summary>
            public readonly List<(long bytesReceived, long totalBytes, double percent, double speedBytesPerSecond)> All = new();
            public Action? OnReport;
            public void Report((long bytesReceived, long totalBytes, double percent, double speedBytesPerSecond) value)
            {
                All.Add(value);
                // OnReport runs inside Report itself, so a handler here acts while the download is
                // still in progress.
                OnReport?.Invoke();
            }
        }

        [Fact]
        public async Task FeedWithAHigherVersionOffersTheUpdate()
        {
            using var feed = new LocalHttpServer(context => LocalHttpServer.Reply(context,
                "{\"latestVersion\": \"1.2.0\", \"title\": \"Titan 1.2\", \"releaseDate\": \"2026-12-01\", \"changelog\": [\"Opus\", \"AGC\"], " +
                "\"downloadUrlX64\": \"http://127.0.0.1/x64.exe\", \"downloadUrlX86\": \"http://127.0.0.1/x86.exe\"}"));

            var (hasUpdate, info) = await UpdateCheckerService.Instance.CheckForUpdatesAsync(feed.Url);

            Assert.True(hasUpdate);
            Assert.Equal(("1.2.0", "Titan 1.2", "2026-12-01"), (info!.LatestVersion, info.Title, info.ReleaseDate));
            Assert.Equal(new[] { "Opus", "AGC" }, info.Changelog);
            // The assertion expects the x64 entry, so it holds only where the current process
            // architecture selects that URL.
            Assert.Equal("http://127.0.0.1/x64.exe", info.GetDownloadUrlForCurrentArch());
        }

        [Fact]
        public async Task CurrentVersionOffersNothingAndABrokenFeedThrows()
        {
            // Only the /current path gets valid JSON naming the running version; any other path
            // gets HTML, which the checker must reject.
            using var feed = new LocalHttpServer(context => context.Request.RawUrl == "/current"
                ? LocalHttpServer.Reply(context, "{\"LatestVersion\": \"" + UpdateCheckerService.CurrentVersion + "\"}")
                : LocalHttpServer.Reply(context, "<html>no</html>"));

            // The path is appended straight to Url, so Url must end in a slash for RawUrl to equal
            // "/current".
            var (hasUpdate, _) = await UpdateCheckerService.Instance.CheckForUpdatesAsync(feed.Url + "current");

            // Pinning 1.0.0 keeps the 1.2.0 feed in the first test strictly newer.
            Assert.Equal("1.0.0", UpdateCheckerService.CurrentVersion);
            Assert.False(hasUpdate);
            await Assert.ThrowsAnyAsync<Exception>(() => UpdateCheckerService.Instance.CheckForUpdatesAsync(feed.Url + "broken"));
        }

        [Fact]
        public async Task DownloadWritesTheServedBytesAndReportsFullProgress()
        {
            // The (byte)(i * 7) pattern varies, so any dropped or shifted chunk changes the file;
            // for example, i = 37 gives 259, stored as 3.
            byte[] payload = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
            using var server = new LocalHttpServer(async context =>
            {
                // Declaring the length gives the downloader a totalBytes value, so the final
                // report can reach 100.0.
                context.Response.ContentLength64 = payload.Length;
                await context.Response.OutputStream.WriteAsync(payload);
            });
            var reports = new Reports();

            string path = await InAppUpdaterService.Instance.DownloadUpdateAsync(server.Url + "CydeTec_1.2.0.exe", reports, CancellationToken.None);

            Assert.Equal("CydeTec_1.2.0.exe", Path.GetFileName(path));
            Assert.Equal(payload, File.ReadAllBytes(path));
            Assert.Equal((payload.Length, payload.Length, 100.0), (reports.All[^1].bytesReceived, reports.All[^1].totalBytes, reports.All[^1].percent));
            File.Delete(path);
        }

        [Fact]
        public async Task CancelledDownloadThrowsAndLeavesNoFile()
        {
            var release = new TaskCompletionSource();
            using var server = new LocalHttpServer(async context =>
            {
                // The handler declares 1,000,000 bytes but sends only 4,096 and then waits on
                // release, so the download cannot finish on its own.
                context.Response.ContentLength64 = 1_000_000;
                await context.Response.OutputStream.WriteAsync(new byte[4096]);
                await context.Response.OutputStream.FlushAsync();
                await release.Task;
            });
            using var cts = new CancellationTokenSource();
            // The first progress report cancels the token.
            var reports = new Reports { OnReport = cts.Cancel };
            string target = Path.Combine(Path.GetTempPath(), "cancelled-update.exe");

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                InAppUpdaterService.Instance.DownloadUpdateAsync(server.Url + "cancelled-update.exe", reports, cts.Token));

            // Completing release lets the waiting handler return.
            release.SetResult();
            Assert.NotEmpty(reports.All);
            Assert.False(File.Exists(target));
        }
    }
}
