/*
 * Tests drive a PlaybackCoordinator built from the real discovery router, a LicenseClient aimed at
 * the fixture's licence server, and a recording media player. They check three things: the ordered
 * StateChanged events, the error code carried by both the thrown PlaybackException and Snapshot,
 * and which player calls were made. Each test builds its own LocalRoomServer and LicenseClient,
 * and the licence client keeps its secrets in the per-test TempDirectory, which Dispose deletes.
 * The first test gets through discovery and fails at the licence gate. The second fails in
 * discovery, before any licence session is requested.
 */
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Browser;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.LiveDiscovery;
using NativeAotPlayer.Core.Logging;
using NativeAotPlayer.Core.Playback;

namespace NativeAotPlayer.Tests;

/// <summary>
/// The coordinator as App.xaml.cs builds it (router over the browser and HTTP sessions), its room
/// page served locally and its licence client pointed at the licence-server stand-in, which refuses
/// every playback session; only the media player is a recording fake.
/// </summary>
public sealed class PlaybackCoordinatorTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>, IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance per test, so the secrets folder and the recorder's call
    /// list start empty for each test.
    /// </summary>
    private readonly TempDirectory _secrets = new();
    /// <summary>
    /// Create hands this one recorder to every coordinator in a test, so the assertions can read
    /// its Calls list afterwards.
    /// </summary>
    private readonly RecordingMediaPlayer _player = new();

    public void Dispose() => _secrets.Dispose();

    /// <summary>
    /// Without sign-in the gate reports LicenseRequired. After SignInAsync the client holds
    /// credentials, so the server's refusal surfaces as LicenseRejected instead.
    /// </summary>
    [Theory]
    [InlineData(false, PlaybackErrorCode.LicenseRequired)]
    [InlineData(true, PlaybackErrorCode.LicenseRejected)]
    public async Task Open_behind_the_licence_gate_fails_and_never_opens_the_media(bool signedIn, PlaybackErrorCode expected)
    {
        using LocalRoomServer room = new(HttpFlvDiscoverySessionTests.RoomPage);
        using LicenseClient licenseClient = new(server.Url, _secrets.Path);
        // Signing in stores credentials under the secrets folder; unsigned runs leave the client
        // without them.
        if (signedIn) await server.SignInAsync(licenseClient);
        PlaybackCoordinator coordinator = Create(room, licenseClient);
        List<PlaybackSnapshot> changes = [];
        // Subscribing before OpenAsync captures every transition in order, including the first
        // Validating event.
        coordinator.StateChanged += changes.Add;

        // Assert.ThrowsAsync fails the test if OpenAsync completes normally or throws any other
        // exception type.
        PlaybackException refused = await Assert.ThrowsAsync<PlaybackException>(() =>
            coordinator.OpenAsync(HttpFlvDiscoverySessionTests.RoomUrl, GrabSessionOptions.Default, false, CancellationToken.None, true, false));

        Assert.Equal(expected, refused.ErrorCode);
        // Discovery against the local room page succeeds and OpeningMedia is announced; the
        // licence check then fails before the player is touched, so Failed follows OpeningMedia
        // directly.
        Assert.Equal([PlaybackState.Validating, PlaybackState.Capturing, PlaybackState.OpeningMedia, PlaybackState.Failed], changes.Select(change => change.State));
        Assert.Equal((PlaybackState.Failed, expected), (coordinator.Snapshot.State, coordinator.Snapshot.ErrorCode));
        // The last event must equal the current Snapshot, so event listeners and Snapshot readers
        // agree on the failed state.
        Assert.Equal(changes[^1], coordinator.Snapshot);
        Assert.Null(coordinator.Snapshot.FlvSelection);
        // No "Open" call proves the gate stopped the flow before the media player was reached.
        Assert.Empty(_player.Calls);

        // StopAsync from Failed returns the state to Idle, and as the check below shows, it does
        // not record a player "Stop".
        await coordinator.StopAsync();
        Assert.Equal(PlaybackState.Idle, coordinator.Snapshot.State);
        // Disposal leaves the state at Idle, and disposing the player is the only player call in
        // the whole run.
        await coordinator.DisposeAsync();
        Assert.Equal(PlaybackState.Idle, coordinator.Snapshot.State);
        Assert.Equal(["Dispose"], _player.Calls);
    }

    /// <summary>
    /// In the first row the host is not accepted, giving InvalidPageUrl. In the second the room URL
    /// is valid but the served page's body maps to RateLimitExceeded.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/live/1", "<html></html>", PlaybackErrorCode.InvalidPageUrl)]
    [InlineData(HttpFlvDiscoverySessionTests.RoomUrl, "<html>请求过于频繁</html>", PlaybackErrorCode.RateLimitExceeded)]
    public async Task Open_that_finds_no_stream_fails_before_the_licence_and_pause_is_refused(string pageUrl, string page, PlaybackErrorCode expected)
    {
        using LocalRoomServer room = new(page);
        using LicenseClient licenseClient = new(server.Url, _secrets.Path);
        // await using disposes the coordinator only after the assertions, so the empty Calls check
        // below runs before any disposal call is recorded.
        await using PlaybackCoordinator coordinator = Create(room, licenseClient);

        PlaybackException failed = await Assert.ThrowsAsync<PlaybackException>(() =>
            coordinator.OpenAsync(pageUrl, GrabSessionOptions.Default, true, CancellationToken.None));
        // With no media ever opened, pausing after the failed open is refused with MediaNotOpen.
        PlaybackException pause = await Assert.ThrowsAsync<PlaybackException>(() => coordinator.PauseAsync(CancellationToken.None));

        Assert.Equal((expected, expected), (failed.ErrorCode, coordinator.Snapshot.ErrorCode));
        Assert.Equal(PlaybackErrorCode.MediaNotOpen, pause.ErrorCode);
        // No playback session exists, which shows the failure happened before any licence request.
        Assert.False(licenseClient.HasPlaybackSession);
        Assert.Empty(_player.Calls);
    }

    /// <summary>
    /// Only the HTTP discovery session receives room.Context, which is how page fetches reach the
    /// local server. A single AppLogger built with null is shared by all components.
    /// </summary>
    private PlaybackCoordinator Create(LocalRoomServer room, LicenseClient licenseClient)
    {
        AppLogger logger = new(null);
        return new PlaybackCoordinator(
            new BrowserStreamSessionRouter(
                new CdpBrowserSession(new BrowserLocator(), new DouyinFlvExtractor(), logger),
                logger,
                new HttpFlvDiscoverySession(new LiveDiscoveryCoordinator(null), logger, room.Context)),
            _player, licenseClient, logger);
    }

    /// <summary>Records every call the coordinator makes; opening it would mean the gate was passed.</summary>
    private sealed class RecordingMediaPlayer : IMediaPlayer
    {
        /// <summary>
        /// Holds the calls in the order they were made, since every member records synchronously.
        /// </summary>
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Fixed no-audio values; reading these properties is not recorded.
        /// </summary>
        public bool HasAudio => false;
        public int AudioSampleRate => 0;
        public int AudioChannels => 0;
        public AudioPlaybackSnapshot AudioPlayback => AudioPlaybackSnapshot.Unavailable;
        public Task OpenAsync(string flvUrl, LivePlatform platform, CancellationToken cancellationToken) => Record("Open");
        public Task PlayAsync(CancellationToken cancellationToken) => Record("Play");
        public Task PauseAsync(CancellationToken cancellationToken) => Record("Pause");
        public Task ResumeAsync(CancellationToken cancellationToken) => Record("Resume");
        public Task StopAsync(CancellationToken cancellationToken) => Record("Stop");
        /// <summary>
        /// The setters return void, so they append to Calls directly instead of going through
        /// Record.
        /// </summary>
        public void SetExperimentalAudioMode(bool enabled) => Calls.Add("ExperimentalAudioMode");
        public void SetExperimentalMonoAudio(bool enabled) => Calls.Add("ExperimentalMonoAudio");
        /// <summary>
        /// The completed Task is wrapped in a ValueTask, so disposal is logged as "Dispose" like
        /// the async members.
        /// </summary>
        public ValueTask DisposeAsync() => new(Record("Dispose"));

        /// <summary>
        /// Every async member returns an already-completed task, so the order in Calls matches the
        /// order in which the coordinator invoked them.
        /// </summary>
        private Task Record(string call)
        {
            Calls.Add(call);
            return Task.CompletedTask;
        }
    }
}
