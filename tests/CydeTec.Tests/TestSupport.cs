using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace CydeTec.Tests
{
    internal static class TestSupport
    {
        private static readonly object _ffmpegLock = new object();

        /// <summary>
        /// On Linux ApplicationData and LocalApplicationData follow these variables, so settings,
        /// presets and logs go to a temporary folder, never a real configuration.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryConfigFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "cydetec-tests-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath gives "" for a folder that does not exist yet
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        }

        internal static TcpListener StartListener(out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return listener;
        }

        internal static int FreePort()
        {
            StartListener(out int port).Stop();
            return port;
        }

        /// <summary>
        /// FindFFmpegPath takes an ffmpeg.exe of more than 10 MB beside the program: a shell
        /// launcher for Debian's ffmpeg, padded past that size.
        /// </summary>
        internal static void EnsureFFmpegLauncher()
        {
            lock (_ffmpegLock)
            {
                string path = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
                if (File.Exists(path) && new FileInfo(path).Length > 10_000_000) return;

                byte[] padding = new byte[10_500_000];
                Array.Fill(padding, (byte)'#');
                using (var file = File.Create(path))
                {
                    file.Write(Encoding.ASCII.GetBytes("#!/bin/sh\nexec ffmpeg \"$@\"\n"));
                    file.Write(padding);
                    file.Write(Encoding.ASCII.GetBytes("\n"));
                }
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }

        /// <summary>
        /// Reads an HTTP-style head up to the blank line.
        /// </summary>
        internal static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
            }
            return head.ToString();
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that hands each request to the test.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        public LocalHttpServer(Func<HttpListenerContext, Task> handle)
        {
            Url = $"http://127.0.0.1:{TestSupport.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(async () =>
                    {
                        try { await handle(context); } catch { }
                        try { context.Response.Close(); } catch { }
                    });
                }
            });
        }

        public static async Task Reply(HttpListenerContext context, string body, int status = 200)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }

        public void Dispose() => _listener.Close();
    }
}
