/*
 * Displays a live stream's playback state and video for MainWindow. Initialize connects the
 * control to a coordinator, whose snapshots reach the view model on the UI thread, and
 * ApplyViewModel copies the view model into the elements whenever it changes. AttachMediaPlayer
 * must run before TryOpenVideoCandidatesAsync, which tries addresses in order and, once one opens,
 * starts a 15 ms UI timer. Each tick takes decoded frames from the player, holds back frames that
 * are ahead of the audio clock and draws the newest due frame into a reused bitmap, which
 * screenshots also read. Failures from the video thread or from a tick stop the video and raise
 * VideoFailed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.App.Media;
using NativeAotPlayer.App.ViewModels;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Logging;
using NativeAotPlayer.Core.Playback;

namespace NativeAotPlayer.App.WinUi;

/// <summary>
/// The playback screen: state, elapsed time, levels, video, audio settings, licence line and
/// screenshots. Its buttons only raise events; MainWindow performs the actions and pushes the
/// results back through ViewModel.
/// </summary>
public sealed partial class PlaybackStatusControl : UserControl, IAsyncDisposable
{
    /// <summary>VideoFrameQueue holds at most 3 s of frames, so no due frame is further ahead.</summary>
    private const double MaximumLeadSeconds = 3;
    /// <summary>
    /// Every tick shares this token. It is created already cancelled, so it has no source and
    /// nothing ever has to cancel or dispose it.
    /// </summary>
    private static readonly CancellationToken s_noWait = new(canceled: true);

    private PlaybackCoordinator? _coordinator;
    private DispatcherQueue? _dispatcherQueue;
    private AppLogger? _logger;
    private NativeMediaPlayer? _player;
    private DispatcherQueueTimer? _renderTimer;
    /// <summary>
    /// A frame already taken from the player but not yet due. It is kept across ticks so the next
    /// clock reading checks it again and it is not lost.
    /// </summary>
    private VideoFrameQueue.QueuedFrame? _pendingFrame;
    /// <summary>
    /// Set only by DrawFrame and cleared by ClearVideo, so a screenshot never sees a frame once the
    /// video has stopped.
    /// </summary>
    private FfmpegVideoFrame? _drawnFrame;
    /// <summary>
    /// Reused while the frame size stays the same. DrawFrame replaces it when the width or height
    /// changes.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private bool _applyingViewModel;

    public PlaybackStatusControl()
    {
        InitializeComponent();
    }

    public event EventHandler? PauseRequested;
    public event EventHandler? ResumeRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? ScreenshotRequested;
    public event EventHandler? ScreenshotFolderRequested;
    public event EventHandler? RechargeRequested;
    public event EventHandler<PlaybackVideoFailedEventArgs>? VideoFailed;
    public event EventHandler<PlaybackSettingChangedEventArgs>? VolumeChanged;
    public event EventHandler<PlaybackSettingChangedEventArgs>? MutedChanged;
    public event EventHandler<PlaybackSettingChangedEventArgs>? ExperimentalAudioModeChanged;
    public event EventHandler<PlaybackSettingChangedEventArgs>? MonoAudioModeChanged;

    internal PlaybackStatusViewModel? ViewModel { get; private set; }

    internal void Initialize(
        PlaybackCoordinator coordinator,
        DispatcherQueue dispatcherQueue,
        bool experimentalAudioMode,
        bool experimentalMonoAudio,
        AppLogger logger)
    {
        _coordinator = coordinator;
        _dispatcherQueue = dispatcherQueue;
        _logger = logger;
        // The view model gets a delegate rather than a snapshot, so each call returns the
        // coordinator's Snapshot as it is at that moment.
        ViewModel = new PlaybackStatusViewModel(() => coordinator.Snapshot, experimentalAudioMode, experimentalMonoAudio);
        // Any change the view model reports rewrites every element.
        ViewModel.Changed += (_, _) => ApplyViewModel();
        coordinator.StateChanged += OnStateChanged;
        // Draws the initial state once, before the coordinator has pushed any snapshot.
        ApplyViewModel();
    }

    /// <summary>
    /// The coordinator's player: it opens and decodes the video, and its audio clock paces the
    /// frames drawn here.
    /// </summary>
    internal void AttachMediaPlayer(NativeMediaPlayer player)
    {
        _player = player;
        // DisposeAsync removes this handler again after the video has stopped.
        player.VideoFailed += OnPlayerVideoFailed;
    }

    internal async Task<bool> TryOpenVideoCandidatesAsync(
        IReadOnlyList<string> candidates,
        LivePlatform platform,
        CancellationToken cancellationToken)
    {
        var player = _player ?? throw new InvalidOperationException("视频播放器尚未连接。");
        // Clears the old picture and pending frame and waits for the player to stop before the
        // first candidate is tried, so no frame from the previous stream is drawn for the new one.
        await StopVideoAsync(cancellationToken);
        foreach (var candidate in candidates)
        {
            // A refused or unplayable address moves on to the next candidate; only cancellation
            // ends the search early.
            try
            {
                // Exceptions of any other type leave the method at once and skip the remaining
                // candidates.
                await player.OpenVideoAsync(candidate, platform, cancellationToken);
            }
            catch (PlaybackException exception)
            {
                _logger?.Error("视频候选地址打开失败，尝试下一个。", exception);
                continue;
            }

            // Rendering starts only after a successful open. The timer is created on first use and
            // reused after that.
            StartRendering();
            return true;
        }

        // An empty candidate list also ends here, with the video left cleared.
        return false;
    }

    /// <summary>The frame last drawn, which a screenshot saves; false while none is shown.</summary>
    internal bool TryGetCurrentVideoFrame([NotNullWhen(true)] out FfmpegVideoFrame? frame)
    {
        // Hands out the same frame object the bitmap was filled from. It stays set until
        // ClearVideo runs.
        frame = _drawnFrame;
        return frame is not null;
    }

    internal void PauseVideo()
    {
        // The timer stops first, so no tick reads frames from a player that is pausing.
        _renderTimer?.Stop();
        _player?.PauseVideo();
    }

    internal void ResumeVideo()
    {
        _player?.ResumeVideo();
        // Rendering restarts only when the player reports video. For an audio-only stream, or
        // before any video has been opened, no timer starts.
        if (_player?.HasVideo == true)
        {
            _renderTimer?.Start();
        }
    }

    internal void StopVideo()
    {
        // Unlike StopVideoAsync, this does not wait for the player to finish stopping. FailVideo
        // uses it on the UI thread.
        ClearVideo();
        _player?.StopVideo();
    }

    internal async Task StopVideoAsync(CancellationToken cancellationToken = default)
    {
        ClearVideo();
        if (_player is not null)
        {
            await _player.StopVideoAsync(cancellationToken);
        }
    }

    internal void LoadScreenshotHistory(IReadOnlyList<LiveScreenshotEntry> entries)
    {
        // Rebuilds the list from scratch, in the order the entries are given.
        ScreenshotHistoryPanel.Children.Clear();
        foreach (var entry in entries)
        {
            ScreenshotHistoryPanel.Children.Add(new TextBlock
            {
                Text = $"{entry.Title} · {entry.CreatedAtLocal:yyyy-MM-dd HH:mm:ss}",
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
    }

    internal void ShowCapturedScreenshot(string path, DateTime createdAt)
    {
        // The path must be absolute; a relative path makes the Uri constructor throw.
        LatestScreenshotImage.Source = new BitmapImage(new Uri(path));
        LatestScreenshotText.Text = $"已保存 {createdAt:HH:mm:ss} · {Path.GetFileName(path)}";
        LatestScreenshotPanel.Visibility = Visibility.Visible;
    }

    public async ValueTask DisposeAsync()
    {
        if (_coordinator is not null)
        {
            // Unsubscribing first means no new snapshots are queued while the video shuts down.
            _coordinator.StateChanged -= OnStateChanged;
            _coordinator = null;
        }

        // The player's failure handler stays attached until the stop has finished, so a failure
        // raised during the stop is still marshalled to the UI thread.
        await StopVideoAsync();
        if (_player is not null)
        {
            _player.VideoFailed -= OnPlayerVideoFailed;
            _player = null;
        }
    }

    private void OnStateChanged(PlaybackSnapshot snapshot)
    {
        // The coordinator reports from its own threads; the view model is only touched on the UI
        // thread.
        _dispatcherQueue?.TryEnqueue(() => ViewModel?.Apply(snapshot));
    }

    private void OnPlayerVideoFailed(Exception exception)
    {
        // Raised on the player's video thread.
        _dispatcherQueue?.TryEnqueue(() => FailVideo(exception));
    }

    private void FailVideo(Exception exception)
    {
        StopVideo();
        VideoFailed?.Invoke(this, new PlaybackVideoFailedEventArgs(exception));
    }

    private void StartRendering()
    {
        if (_renderTimer is null)
        {
            // Requires Initialize to have run. A DispatcherQueue timer raises its ticks on the UI
            // thread, so OnRenderTick can touch elements directly.
            _renderTimer = _dispatcherQueue!.CreateTimer();
            // 15 ms gives about 66 ticks per second.
            _renderTimer.Interval = TimeSpan.FromMilliseconds(15);
            _renderTimer.IsRepeating = true;
            _renderTimer.Tick += OnRenderTick;
        }

        _renderTimer.Start();
    }

    private void ClearVideo()
    {
        _renderTimer?.Stop();
        _pendingFrame = null;
        _drawnFrame = null;
        VideoImage.Visibility = Visibility.Collapsed;
        ScreenshotButton.IsEnabled = false;
    }

    private void OnRenderTick(DispatcherQueueTimer sender, object args)
    {
        // The field is read once, so the whole tick works with the same player.
        var player = _player;
        if (player is null)
        {
            return;
        }

        try
        {
            // Video timestamps share the audio clock's timeline; without sound yet (NaN) frames
            // are shown as they arrive.
            var clock = player.AudioClockSeconds;
            VideoFrameQueue.QueuedFrame? due = null;
            while (true)
            {
                // A cancelled token makes the dequeue return at once instead of waiting on the UI
                // thread.
                if (_pendingFrame is null)
                {
                    if (!player.TryDequeueVideoFrame(out var next, s_noWait)) break;
                    _pendingFrame = next;
                }

                // A frame up to MaximumLeadSeconds ahead of the sound waits for it; one further
                // ahead than the frame queue can hold cannot be on the same timeline and is shown.
                var lead = _pendingFrame.Value.PresentationTimeSeconds - clock;
                // Example with a clock of 10.0: a frame at 10.5 has a lead of 0.5 and waits; a
                // frame at 9.9 (lead -0.1) is due; a frame at 14 (lead 4) counts as due at once.
                // With a NaN clock the lead is NaN and fails both tests, so every frame counts as
                // due.
                if (lead is > 0 and < MaximumLeadSeconds) break;

                // Late frames are passed over; only the newest due one is drawn.
                due = _pendingFrame;
                // The loop continues, and each later due frame overwrites the one before.
                _pendingFrame = null;
            }

            if (due is { } frame)
            {
                // When no frame became due, the bitmap keeps showing the previous picture.
                DrawFrame(frame.Frame);
            }
        }
        catch (Exception exception)
        {
            // Any exception, including one from DrawFrame, stops the timer through StopVideo, so
            // the error is not repeated every 15 ms.
            FailVideo(exception);
        }
    }

    private void DrawFrame(FfmpegVideoFrame frame)
    {
        if (_bitmap is null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
        {
            // The Image gets the new bitmap as its source. For frames of the same size, only the
            // pixel buffer changes.
            _bitmap = new WriteableBitmap(frame.Width, frame.Height);
            VideoImage.Source = _bitmap;
        }

        // Copies the whole frame into the bitmap's buffer. Invalidate then makes the Image
        // repaint.
        frame.BgraPixels.CopyTo(_bitmap.PixelBuffer);
        _bitmap.Invalidate();
        // Set after the copy, so a screenshot always matches the picture on screen.
        _drawnFrame = frame;
        VideoImage.Visibility = Visibility.Visible;
        ScreenshotButton.IsEnabled = true;
    }

    private void ApplyViewModel()
    {
        var model = ViewModel;
        if (model is null)
        {
            return;
        }

        // Values written here raise the elements' change events; the flag keeps them from being
        // reported back as user changes.
        _applyingViewModel = true;
        try
        {
            StreamTitleText.Text = model.StreamTitle;
            StatusText.Text = model.StatusText;
            ElapsedText.Text = model.ElapsedText;
            LatencyText.Text = model.LatencyText;
            CenterStatusText.Text = model.CenterStatusText;
            EnhancementProgressBar.Value = model.EnhancementProgress;
            var channel = model.AudioChannel;
            // Starting maps to Busy and Active to Playing. Every other stage shows Idle.
            Waveform.SetVisualState(
                model.EnhancementStage switch
                {
                    PlaybackEnhancementStage.Starting => WaveformVisualState.Busy,
                    PlaybackEnhancementStage.Active => WaveformVisualState.Playing,
                    _ => WaveformVisualState.Idle
                },
                channel.IsMono);
            AudioLevelPanel.Visibility = model.ShowAudioLevels ? Visibility.Visible : Visibility.Collapsed;
            LeftLevelBar.Value = model.LeftLevel;
            RightLevelBar.Value = model.RightLevel;
            RightLevelBar.Visibility = channel.ShowRightLevel ? Visibility.Visible : Visibility.Collapsed;
            ChannelNoticeText.Text = channel.Notice;
            ChannelNoticeText.Visibility = channel.ShowNotice ? Visibility.Visible : Visibility.Collapsed;
            PauseButton.Visibility = model.CanPause ? Visibility.Visible : Visibility.Collapsed;
            ResumeButton.Visibility = model.CanResume ? Visibility.Visible : Visibility.Collapsed;
            StopButton.IsEnabled = model.CanStop;
            MuteToggle.IsChecked = model.IsMuted;
            VolumeSlider.Value = model.VolumePercent;
            VolumeText.Text = model.VolumeText;
            ExperimentalAudioSwitch.IsOn = model.ExperimentalAudioMode;
            MonoAudioSwitch.IsOn = model.ExperimentalMonoAudio;
            MonoAudioSwitch.IsEnabled = model.CanToggleMonoAudio;
            AudioModeText.Text = model.AudioModeText;
            var entitlement = model.Entitlement;
            EntitlementText.Text = entitlement.Text;
            RechargeButton.Content = entitlement.ActionLabel;
            RechargeButton.Visibility = entitlement.HasAction ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            // Reset in finally, so a throwing getter cannot leave user input ignored for good.
            _applyingViewModel = false;
        }
    }

    private void PauseButton_Click(object sender, RoutedEventArgs args) => PauseRequested?.Invoke(this, EventArgs.Empty);

    private void ResumeButton_Click(object sender, RoutedEventArgs args) => ResumeRequested?.Invoke(this, EventArgs.Empty);

    private void StopButton_Click(object sender, RoutedEventArgs args) => StopRequested?.Invoke(this, EventArgs.Empty);

    private void ScreenshotButton_Click(object sender, RoutedEventArgs args) => ScreenshotRequested?.Invoke(this, EventArgs.Empty);

    private void ScreenshotFolderButton_Click(object sender, RoutedEventArgs args) => ScreenshotFolderRequested?.Invoke(this, EventArgs.Empty);

    private void RechargeButton_Click(object sender, RoutedEventArgs args) => RechargeRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// This uses Click, which a toggle button raises only on user interaction, so setting IsChecked
    /// in ApplyViewModel needs no guard here.
    /// </summary>
    private void MuteToggle_Click(object sender, RoutedEventArgs args) =>
        MutedChanged?.Invoke(this, new PlaybackSettingChangedEventArgs(MuteToggle.IsChecked == true));

    private void VolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs args)
    {
        if (!_applyingViewModel)
        {
            // The value is rounded to even: 49.5 becomes 50, and 50.5 also becomes 50.
            VolumeChanged?.Invoke(this, new PlaybackSettingChangedEventArgs((int)Math.Round(args.NewValue)));
        }
    }

    private void ExperimentalAudioSwitch_Toggled(object sender, RoutedEventArgs args)
    {
        if (!_applyingViewModel)
        {
            // As with the volume, the switch position reported here is the user's own change,
            // never one written back by ApplyViewModel.
            ExperimentalAudioModeChanged?.Invoke(this, new PlaybackSettingChangedEventArgs(ExperimentalAudioSwitch.IsOn));
        }
    }

    private void MonoAudioSwitch_Toggled(object sender, RoutedEventArgs args)
    {
        if (!_applyingViewModel)
        {
            MonoAudioModeChanged?.Invoke(this, new PlaybackSettingChangedEventArgs(MonoAudioSwitch.IsOn));
        }
    }
}
