/*
 * Runs the FFmpeg process engine against raw TCP listeners that play the streaming server's side
 * of the protocol. The streaming tests first answer a probe connection, whose banner tells the
 * server type. They then accept a second connection that carries the source login and the audio.
 * The encoder is the launcher written by the test support, which execs the system ffmpeg. The
 * tests cover going on air to Icecast, a refused password, an encoder that cannot start, the
 * Shoutcast v1 exchange, reconnection and the bare connection test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CydeTec.Models;
using CydeTec.Services;
using Xunit;

namespace CydeTec.Tests
{
    public class StreamingTests
    {
        /// <summary>
        /// AutoReconnect is off, so a refused or closed source ends the engine instead of retrying.
        /// The mountpoint has no slash, yet the tests expect /stream on the wire.
        /// </summary>
        private static AppSettings Settings(int port) => new AppSettings
        {
            ServerHost = "127.0.0.1",
            Port = port,
            Mountpoint = "stream",
            Password = "hackme",
            AutoReconnect = false
        };

        /// <summary>
        /// Answers the engine's probe (a plain GET) with the given banner and closes.
        /// </summary>
        private static async Task AnswerProbeAsync(TcpListener listener, string banner)
        {
            // The probe gets its own connection, which closes when this method returns, and the
            // engine is expected to connect again for the source.
            using var probe = await listener.AcceptTcpClientAsync();
            var stream = probe.GetStream();
            TestSupport.ReadHead(stream);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(banner));
        }

        /// <summary>
        /// Reads until at least count bytes have arrived or the peer closes; the 10-second timeout
        /// makes a stalled encoder throw instead of hanging the test.
        /// </summary>
        private static byte[] ReadAtLeast(NetworkStream stream, int count)
        {
            var received = new MemoryStream();
            var buffer = new byte[4096];
            stream.ReadTimeout = 10000;
            int r;
            while (received.Length < count && (r = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.Write(buffer, 0, r);
            }
            return received.ToArray();
        }

        [Fact]
        public async Task GoesOnAirToAnAuthorisedIcecastServerWithMp3AndStops()
        {
            TestSupport.EnsureFFmpegLauncher();
            var listener = TestSupport.StartListener(out int port);
            using var serverList = new LocalHttpServer(context => LocalHttpServer.Reply(context, "[\"127.0.0.1\"]"));
            var endpoints = await new EndpointService().GetAvailableEndpointsAsync(serverList.Url);
            Assert.True(SecureVault.IsServerAuthorized(endpoints[0]));

            var settings = Settings(port);
            settings.ServerHost = endpoints[0];
            var states = new ConcurrentQueue<bool>();
            var onAir = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var engine = new FFmpegProcessEngine();
            engine.OnStateChanged += state => { states.Enqueue(state); if (state) onAir.TrySetResult(); };

            // StartStreaming is expected to return true before any server connection has been
            // answered.
            Assert.True(engine.StartStreaming(settings, "", 44100, 2));
            await AnswerProbeAsync(listener, "HTTP/1.0 200 OK\r\nServer: Icecast 2.4.4\r\n\r\n");
            using var source = await listener.AcceptTcpClientAsync();
            var net = source.GetStream();
            // The head is read before replying, so the SOURCE line and its headers can be checked
            // afterwards.
            string head = TestSupport.ReadHead(net);
            await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"));
            await onAir.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var tone = new byte[17640];
            // 17640 bytes is 0.1 s of 16-bit stereo at 44100 Hz (44100 × 2 × 2 × 0.1). The sign
            // flips every 100 bytes, or 25 frames, giving a square wave of 44100 / 50 = 882 Hz at
            // ±8000.
            for (int i = 0; i < tone.Length; i += 2) BitConverter.TryWriteBytes(tone.AsSpan(i), (short)(i % 200 < 100 ? 8000 : -8000));
            engine.WriteAudioData(tone, 0, tone.Length);
            byte[] audio = ReadAtLeast(net, 4000);
            engine.StopStreaming();

            Assert.StartsWith("SOURCE /stream HTTP/1.0\r\n", head);
            // The Basic user is expected to be source, with the configured password.
            Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:hackme")), head);
            Assert.Contains("Content-Type: audio/mpeg", head);
            Assert.True(audio.Length >= 4000);
            // Cabecera de trama MPEG-1 Layer III
            Assert.Equal(0xFF, audio[0]);
            // The top three bits of the second byte complete the eleven set bits of the frame sync
            // begun by the 0xFF.
            Assert.Equal(0xE0, audio[1] & 0xE0);
            // Exactly one on-air event, then one off-air event from StopStreaming.
            Assert.Equal(new[] { true, false }, states);
            Assert.False(engine.IsRunning);
            listener.Stop();
        }

        [Fact]
        public async Task RefusedPasswordLogsTheServerErrorAndNeverGoesOnAir()
        {
            TestSupport.EnsureFFmpegLauncher();
            var listener = TestSupport.StartListener(out int port);
            var states = new ConcurrentQueue<bool>();
            var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var engine = new FFmpegProcessEngine();
            engine.OnStateChanged += state => { states.Enqueue(state); if (!state) stopped.TrySetResult(); };
            // Only error-level messages complete the task, and the first one sets the result.
            engine.OnLog += (message, level) => { if (level == LogLevel.Error) failed.TrySetResult(message); };

            engine.StartStreaming(Settings(port), "", 44100, 2);
            await AnswerProbeAsync(listener, "HTTP/1.0 200 OK\r\nServer: Icecast 2.4.4\r\n\r\n");
            using (var source = await listener.AcceptTcpClientAsync())
            {
                TestSupport.ReadHead(source.GetStream());
                await source.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 401 Authentication Required\r\n\r\n"));
                string error = await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
                // The engine is expected to report the server's status code under this prefix and
                // then go off air without ever having been on.
                Assert.StartsWith("[Error Servidor 401]", error);
                await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }

            Assert.DoesNotContain(true, states);
            Assert.False(engine.IsRunning);
            listener.Stop();
        }

        [Fact]
        public async Task EncoderThatCannotStartClosesTheServerConnection()
        {
            TestSupport.EnsureFFmpegLauncher();
            string launcher = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            // Removing the owner execute bit makes the launcher fail to start after the server has
            // accepted the source. The finally block restores the mode so later tests can still
            // run it.
            var mode = File.GetUnixFileMode(launcher);
            File.SetUnixFileMode(launcher, mode & ~UnixFileMode.UserExecute);
            try
            {
                var listener = TestSupport.StartListener(out int port);
                var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                using var engine = new FFmpegProcessEngine();
                var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                engine.OnLog += (message, level) => { if (level == LogLevel.Error) failed.TrySetResult(message); };
                engine.OnStateChanged += state => { if (!state) stopped.TrySetResult(); };

                engine.StartStreaming(Settings(port), "", 44100, 2);
                await AnswerProbeAsync(listener, "HTTP/1.0 200 OK\r\nServer: Icecast 2.4.4\r\n\r\n");
                using var source = await listener.AcceptTcpClientAsync();
                var net = source.GetStream();
                TestSupport.ReadHead(net);
                await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"));
                string error = await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
                net.ReadTimeout = 5000;

                Assert.StartsWith("[Error Codificador]", error);
                // A zero-byte read shows that the engine closed the source connection after the
                // encoder failed.
                Assert.Equal(0, net.Read(new byte[1], 0, 1));
                await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.False(engine.IsRunning);
                listener.Stop();
            }
            finally
            {
                File.SetUnixFileMode(launcher, mode);
            }
        }

        [Fact]
        public async Task ShoutcastV1GetsThePasswordOnTheNextPortThenIcyHeaders()
        {
            TestSupport.EnsureFFmpegLauncher();
            TcpListener listener, sourceListener;
            // The v1 source connection goes to port + 1, so the loop retries until a free port and
            // its neighbour can both be bound.
            while (true)
            {
                listener = new TcpListener(IPAddress.Loopback, TestSupport.FreePort());
                sourceListener = new TcpListener(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port + 1);
                try { listener.Start(); sourceListener.Start(); break; }
                catch (SocketException) { listener.Stop(); }
            }
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var onAir = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var engine = new FFmpegProcessEngine();
            engine.OnStateChanged += state => { if (state) onAir.TrySetResult(); };
            var settings = Settings(port);
            settings.ServerType = "Shoutcast";
            settings.Password = "admin:secreto";
            settings.StreamName = "Radio Prueba";

            engine.StartStreaming(settings, "", 44100, 2);
            // An ICY banner naming SHOUTcast v1 is expected to make the engine use the v1 exchange
            // on the next port.
            await AnswerProbeAsync(listener, "ICY 200 OK\r\n\r\n<html>SHOUTcast Distributed Network Audio Server/Linux v1.9.8</html>");
            using var source = await sourceListener.AcceptTcpClientAsync();
            var net = source.GetStream();
            // The v1 login is a single CRLF-ended line holding only the part of admin:secreto
            // after the colon.
            var passLine = new StringBuilder();
            while (!passLine.ToString().EndsWith("\r\n")) passLine.Append((char)net.ReadByte());
            // OK2 accepts the password, after which the engine is expected to send icy- headers
            // ending in a blank line.
            await net.WriteAsync(Encoding.ASCII.GetBytes("OK2\r\nicy-caps:11\r\n\r\n"));
            string icy = TestSupport.ReadHead(net);
            await onAir.Task.WaitAsync(TimeSpan.FromSeconds(10));
            engine.StopStreaming();

            Assert.Equal("secreto\r\n", passLine.ToString());
            Assert.Contains("icy-name:Radio Prueba\r\n", icy);
            // 128 is the default bitrate, since these settings leave Bitrate unset.
            Assert.Contains("icy-br:128\r\n", icy);
            Assert.Contains("content-type:audio/mpeg\r\n", icy);
            listener.Stop();
            sourceListener.Stop();
        }

        [Fact]
        public async Task DroppedStreamReconnectsAfterTheCountdown()
        {
            TestSupport.EnsureFFmpegLauncher();
            var listener = TestSupport.StartListener(out int port);
            var settings = Settings(port);
            settings.AutoReconnect = true;
            var states = new ConcurrentQueue<bool>();
            var reconnectStatus = new ConcurrentQueue<string>();
            var onAir = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var engine = new FFmpegProcessEngine();
            engine.OnStateChanged += state => { states.Enqueue(state); if (state) onAir.TrySetResult(); };
            engine.OnReconnectStatus += reconnectStatus.Enqueue;

            engine.StartStreaming(settings, "", 44100, 2);
            await AnswerProbeAsync(listener, "HTTP/1.0 200 OK\r\nServer: Icecast 2.4.4\r\n\r\n");
            // Disposing the source after going on air drops the stream, which is expected to start
            // the reconnect countdown.
            using (var source = await listener.AcceptTcpClientAsync())
            {
                TestSupport.ReadHead(source.GetStream());
                await source.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"));
                await onAir.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }
            // The retry is timed from the drop and must land between 3.5 and 8 seconds, with the
            // countdown passing through both 5s and 1s.
            var started = DateTime.UtcNow;
            using var retry = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(15));
            var waited = DateTime.UtcNow - started;
            engine.StopStreaming();

            Assert.InRange(waited.TotalSeconds, 3.5, 8);
            // Only the first two state events are checked, so events from the retry and from the
            // stop do not matter.
            Assert.Equal(new[] { true, false }, states.Take(2));
            Assert.Contains("Reconectando en 5s...", reconnectStatus);
            Assert.Contains("Reconectando en 1s...", reconnectStatus);
            listener.Stop();
        }

        [Fact]
        public async Task ConnectionTestSucceedsOnAListeningPortAndFailsOnAClosedOne()
        {
            var listener = TestSupport.StartListener(out int port);

            // The connection test is expected to accept a URL with scheme and slash as well as a
            // bare host.
            var open = await FFmpegProcessEngine.TestServerConnectionAsync("http://127.0.0.1/", port);
            listener.Stop();
            // After Stop nothing listens on the port, so this attempt is expected to fail with
            // latency -1.
            var closed = await FFmpegProcessEngine.TestServerConnectionAsync("127.0.0.1", port);

            Assert.True(open.success, open.message);
            Assert.True(open.latencyMs >= 0);
            Assert.False(closed.success);
            Assert.Equal(-1, closed.latencyMs);
        }
    }
}
