/*
 * End-to-end tests run NativeMediaPlayer with real FFmpeg decoding and SDL's dummy audio device
 * against an FLV served by FlvProxy. The fixture makes a 3-second clip with the ffmpeg command
 * line, then sets http_proxy and SDL_AUDIODRIVER in the process's C environment. It serves the
 * file for any requested host, so the player's host check sees an allowed media host while the
 * bytes come from loopback. Tests follow the order OpenAsync, PlayAsync, then OpenVideoAsync for
 * frames, and finish through PlaybackEnded, StopAsync or DisposeAsync, each bounded by a 15-second
 * token. The native setenv import is from libc.so.6, so the fixture runs on Linux.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using NativeAotPlayer.App.Media;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Logging;

namespace NativeAotPlayer.Tests;

/// <summary>
/// Plays a short FLV (H.264 + AAC, made with the ffmpeg command) through NativeMediaPlayer as the
/// app builds it, with SDL's dummy audio driver. FFmpeg reaches the allowed media host through its
/// http_proxy variable, pointed at a proxy on 127.0.0.1 that serves the file for any address in parts
/// over time, as a live stream arrives.
/// </summary>
public sealed class NativeMediaPlayerTests(NativeMediaPlayerTests.FlvProxy proxy) : IClassFixture<NativeMediaPlayerTests.FlvProxy>
{
    /// <summary>
    /// The host passes the player's check and the path has no special segment, so the proxy streams
    /// the file once and closes.
    /// </summary>
    private const string StreamUrl = "http://pull-flv-l1.douyincdn.com/live/room.flv";
    /// <summary>
    /// The "/stall/" segment makes the proxy announce twice the file's length and then hold the
    /// connection open.
    /// </summary>
    private const string StalledUrl = "http://pull-flv-l1.douyincdn.com/stall/room.flv";

    private static NativeMediaPlayer CreatePlayer(bool mono = false) =>
        new(new AppLogger(null), AudioExperimentOptions.Default, mono, false);

    /// <summary>
    /// Polls every 10 ms; cancelling the token throws out of the wait.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, CancellationToken cancellationToken)
    {
        while (!condition())
        {
            await Task.Delay(10, cancellationToken);
        }
    }

    [Fact]
    public async Task Plays_the_sound_through_sdl_and_the_video_as_bgra_frames_until_the_stream_ends()
    {
        await using var player = CreatePlayer();
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.PlaybackEnded += () => ended.TrySetResult();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        await player.OpenAsync(StreamUrl, LivePlatform.Douyin, true, timeout.Token);
        await player.PlayAsync(timeout.Token);
        // Waits for an audio device with queued sound before opening video.
        await WaitUntil(() => player.AudioPlayback is { HasOutput: true, QueueBytes: > 0 }, timeout.Token);
        await player.OpenVideoAsync(StreamUrl, LivePlatform.Douyin, timeout.Token);

        Assert.True(player.TryDequeueVideoFrame(out var queued, timeout.Token));
        var frame = queued.Frame;
        // The clip is 160×120, with 4 bytes per BGRA pixel.
        Assert.Equal((160, 120, 160 * 120 * 4), (frame.Width, frame.Height, frame.BgraPixels.Length));
        // The last byte is the last pixel's alpha, which is fully opaque.
        Assert.Equal(255, frame.BgraPixels[^1]);
        await ended.Task.WaitAsync(timeout.Token);
        // The player makes FFmpeg send a Referer for the stream's origin and a browser-style
        // User-Agent, as seen in the request the proxy recorded.
        Assert.Contains("Referer: http://pull-flv-l1.douyincdn.com/", proxy.LastRequest);
        Assert.Contains("User-Agent: Mozilla/5.0", proxy.LastRequest);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Stop_and_dispose_end_reads_blocked_on_a_stalled_stream(bool dispose)
    {
        // Not declared with await using because the test disposes at the end in both cases. In the
        // dispose case that is a second DisposeAsync, which must not throw.
        var player = CreatePlayer();
        var ended = false;
        // PlaybackEnded must not fire when playback is stopped or disposed.
        player.PlaybackEnded += () => ended = true;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await player.OpenAsync(StalledUrl, LivePlatform.Douyin, timeout.Token);
        await player.PlayAsync(timeout.Token);
        // A video stopped while it is still opening is dropped.
        var opening = player.OpenVideoAsync(StalledUrl, LivePlatform.Douyin, timeout.Token);
        // StopVideo during the open cancels it.
        player.StopVideo();
        await Assert.ThrowsAsync<OperationCanceledException>(() => opening);
        await player.OpenVideoAsync(StalledUrl, LivePlatform.Douyin, timeout.Token);
        // Once the sound reaches the file's end (3 s) both reads wait for the rest.
        await WaitUntil(() => player.AudioClockSeconds >= 2.9, timeout.Token);

        // The 5 s limit shows that stop or dispose ends the blocked reads rather than waiting for
        // data that never comes.
        await (dispose ? player.DisposeAsync().AsTask() : player.StopAsync(CancellationToken.None))
            .WaitAsync(TimeSpan.FromSeconds(5));

        Assert.False(ended);
        Assert.False(player.HasAudio);
        Assert.False(player.TryDequeueVideoFrame(out _, CancellationToken.None));
        await player.DisposeAsync();
    }

    [Fact]
    public async Task Audio_settings_pause_and_resume_apply_while_playing()
    {
        await using var player = CreatePlayer(mono: true);
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.PlaybackEnded += () => ended.TrySetResult();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await player.OpenAsync(StreamUrl, LivePlatform.Douyin, timeout.Token);
        await player.PlayAsync(timeout.Token);

        // The queue holds 1024 float samples per queue frame and channel: 12 queue frames by
        // default, 10 in experimental mode. Forced mono applies only in experimental mode.
        int QueueFramesTimesChannels() => player.AudioPlayback.QueueCapacityBytes / (1024 * 4);
        var shape = new List<int> { QueueFramesTimesChannels() };
        player.SetExperimentalAudioMode(true);
        shape.Add(QueueFramesTimesChannels());
        player.SetExperimentalMonoAudio(false);
        shape.Add(QueueFramesTimesChannels());
        player.SetExperimentalAudioMode(false);
        shape.Add(QueueFramesTimesChannels());
        Assert.Equal([12 * 2, 10 * 1, 10 * 2, 12 * 2], shape);

        await player.PauseAsync(timeout.Token);
        await Task.Delay(300, timeout.Token);
        // Pausing empties the audio queue.
        Assert.Equal(0, player.AudioPlayback.QueueBytes);
        // The paced default mode reaches the stream's end only while the device plays.
        await player.ResumeAsync(timeout.Token);
        await ended.Task.WaitAsync(timeout.Token);
    }

    [Theory]
    [InlineData("http://cdn.example.com/live/room.flv", PlaybackErrorCode.MediaUrlInvalid)]
    [InlineData("http://pull-flv-l1.douyincdn.com/unreachable/room.flv", PlaybackErrorCode.MediaOpenFailed)]
    public async Task Opening_a_refused_or_unreachable_address_fails_with_its_media_code(string url, PlaybackErrorCode code)
    {
        await using var player = CreatePlayer();

        var error = await Assert.ThrowsAsync<PlaybackException>(
            () => player.OpenAsync(url, LivePlatform.Douyin, CancellationToken.None));

        Assert.Equal(code, error.ErrorCode);
        // A failed open leaves the player with no audio.
        Assert.False(player.HasAudio);
    }

    /// <summary>
    /// The HTTP proxy FFmpeg uses: any address gets the 3 s FLV in 40 parts 50 ms apart; "/stall/"
    /// announces twice its length and keeps the connection open after it; "/unreachable/" gets the
    /// 502 a proxy answers when the host is down.
    /// </summary>
    public sealed class FlvProxy : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Cancelled in Dispose to end the accept loop, any pending writes and the stalled waits.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// The clip's bytes, produced once for the whole fixture.
        /// </summary>
        private readonly byte[] _flv;

        public FlvProxy()
        {
            using (var directory = new TempDirectory())
            {
                var path = directory.File("room.flv");
                // A 160×120 test pattern at 60 fps and a 440 Hz tone, both 3 s long, with a
                // keyframe every 30 frames (0.5 s).
                using var ffmpeg = Process.Start("ffmpeg",
                [
                    "-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=60:duration=3",
                    "-f", "lavfi", "-i", "sine=frequency=440:duration=3", "-c:v", "libx264", "-g", "30",
                    "-pix_fmt", "yuv420p", "-c:a", "aac", "-f", "flv", path,
                ]);
                // Waits for ffmpeg to finish writing before reading the file. The folder is
                // deleted afterwards, but the bytes stay in memory.
                ffmpeg.WaitForExit();
                _flv = File.ReadAllBytes(path);
            }

            _listener.Start();
            // FFmpeg and SDL read the C environment, which Environment.SetEnvironmentVariable leaves
            // unchanged on Linux.
            setenv("http_proxy", $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/", 1);
            setenv("SDL_AUDIODRIVER", "dummy", 0);
            // The accept loop runs unawaited until Dispose cancels it.
            _ = AcceptAsync();
        }

        /// <summary>
        /// Replaced by each connection; tests read it after their requests are done.
        /// </summary>
        public string LastRequest { get; private set; } = string.Empty;

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }

        [DllImport("libc.so.6")]
        private static extern int setenv(string name, string value, int overwrite);

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    // Each connection is served unawaited; cancelling _stop makes the accept
                    // throw, which ends the loop.
                    _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = new StringBuilder();
                // Collects header lines up to the blank line that ends them, or up to end of
                // stream.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                {
                    request.AppendLine(line);
                }

                LastRequest = request.ToString();
                // The path is the request line's second token. Through a proxy this is the
                // absolute URL, host included.
                var path = LastRequest.Split(' ')[1];
                var stall = path.Contains("/stall/");
                var header = path.Contains("/unreachable/")
                    ? "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\nContent-Length: {(stall ? 2 : 1) * _flv.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header), _stop.Token);
                if (!path.Contains("/unreachable/"))
                {
                    // A part size of length/40 + 1 gives at most 40 parts. At 50 ms apart they
                    // take about 2 s to send, so the file arrives gradually as a live stream
                    // would.
                    foreach (var part in _flv.Chunk(_flv.Length / 40 + 1))
                    {
                        await stream.WriteAsync(part, _stop.Token);
                        await Task.Delay(50, _stop.Token);
                    }

                    if (stall)
                    {
                        // Holds the connection open, having sent only half the announced length,
                        // until Dispose cancels.
                        await Task.Delay(Timeout.Infinite, _stop.Token);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException)
            {
            }
        }
    }
}
