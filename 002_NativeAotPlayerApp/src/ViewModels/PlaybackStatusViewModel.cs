using NativeAotPlayer.App.WinUi;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;

namespace NativeAotPlayer.App.ViewModels;

/// <summary>
/// Values shown by PlaybackStatusControl. It holds no WinUI types: the control copies these values
/// to its elements whenever Changed is raised.
/// </summary>
internal sealed class PlaybackStatusViewModel
{
    private readonly Func<PlaybackSnapshot> _snapshotSource;
    private PlaybackSnapshot _snapshot;
    private string? _pageTitle;
    private string? _commonAddressName;
    private LicenseSummary? _license;
    private bool _calendarLicenseActive;
    private long _licenseTimedRemainingSeconds;

    internal PlaybackStatusViewModel(
        Func<PlaybackSnapshot> snapshotSource,
        bool experimentalAudioMode,
        bool experimentalMonoAudio)
    {
        _snapshotSource = snapshotSource;
        _snapshot = snapshotSource();
        ExperimentalAudioMode = experimentalAudioMode;
        ExperimentalMonoAudio = experimentalMonoAudio;
    }

    internal event EventHandler? Changed;

    internal bool ExperimentalAudioMode { get; private set; }
    internal bool ExperimentalMonoAudio { get; private set; }
    internal int VolumePercent { get; private set; } = 100;
    internal bool IsMuted { get; private set; }
    internal double PlaybackSpeed { get; private set; } = 1;

    internal string StatusText => PlayerUiPolicy.GetPlaybackStatusLabel(_snapshot);
    internal string CenterStatusText => PlayerUiPolicy.GetCenterStatusText(_snapshot.State);
    internal string StreamTitle => PlayerUiPolicy.GetStreamTitle(_pageTitle, _commonAddressName);
    internal string LatencyText => PlayerUiPolicy.GetLatencyLabel(_snapshot.AudioPlayback);
    internal PlaybackEnhancementStage EnhancementStage => PlayerUiPolicy.GetEnhancementStage(_snapshot.State);
    internal double EnhancementProgress => PlayerUiPolicy.GetEnhancementProgress(EnhancementStage);

    internal string ElapsedText => MainWindow.FormatElapsed(_snapshot.Elapsed);

    /// <summary>Levels show only while a session with audio output is playing or paused.</summary>
    internal bool ShowAudioLevels =>
        _snapshot.AudioPlayback?.IsAvailable == true && _snapshot.State is PlaybackState.Playing or PlaybackState.Paused;

    internal int LeftLevel => Math.Clamp(_snapshot.AudioPlayback?.LeftLevel ?? 0, 0, 100);
    internal int RightLevel => Math.Clamp(_snapshot.AudioPlayback?.RightLevel ?? 0, 0, 100);

    internal PlayerUiPolicy.AudioChannelUiState AudioChannel =>
        PlayerUiPolicy.GetAudioChannelUiState(ExperimentalAudioMode, ExperimentalMonoAudio, _snapshot.AudioChannels);

    /// <summary>Timed billing reads the session's live balance; otherwise the licence's own state.</summary>
    internal PlayerUiPolicy.EntitlementUiState Entitlement => PlayerUiPolicy.GetEntitlementUiState(
        _snapshot.BillingMode,
        _snapshot.TimedRemainingSeconds,
        _calendarLicenseActive,
        _license?.IsPermanent == true,
        _license?.ExpiresAt,
        _licenseTimedRemainingSeconds);

    /// <summary>Only the coordinator knows whether this session may pause (timed billing).</summary>
    internal bool CanPause => _snapshot.State == PlaybackState.Playing && _snapshot.CanPause;
    internal bool CanResume => _snapshot.State == PlaybackState.Paused;
    internal bool CanStop => _snapshot.State is not (PlaybackState.Idle or PlaybackState.Failed or PlaybackState.Stopping);

    /// <summary>Mono applies only in experimental mode, so its switch is enabled only there.</summary>
    internal bool CanToggleMonoAudio => ExperimentalAudioMode;
    internal string VolumeText => IsMuted ? "已静音" : $"{VolumePercent}%";

    /// <summary>Experimental mode sets the tempo itself, so the manual speed is shown only outside it.</summary>
    internal string AudioModeText => ExperimentalAudioMode
        ? "实验模式 · 自动倍速"
        : $"传统模式 · {PlaybackSpeed:0.##}x";

    internal void Refresh() => Apply(_snapshotSource());

    internal void Apply(PlaybackSnapshot snapshot)
    {
        _snapshot = snapshot;
        OnChanged();
    }

    /// <summary>The window calls this and UpdateLicenseInfo on every snapshot; unchanged values raise no Changed.</summary>
    internal void SetStreamTitle(string? pageTitle, string? commonAddressName)
    {
        if (_pageTitle == pageTitle && _commonAddressName == commonAddressName) return;
        _pageTitle = pageTitle;
        _commonAddressName = commonAddressName;
        OnChanged();
    }

    internal void UpdateLicenseInfo(LicenseSummary? license, bool calendarLicenseActive, long licenseTimedRemainingSeconds)
    {
        if (_license == license && _calendarLicenseActive == calendarLicenseActive
            && _licenseTimedRemainingSeconds == licenseTimedRemainingSeconds) return;
        _license = license;
        _calendarLicenseActive = calendarLicenseActive;
        _licenseTimedRemainingSeconds = licenseTimedRemainingSeconds;
        OnChanged();
    }

    internal void SynchronizeAudioSettings(
        bool experimentalAudioMode,
        bool experimentalMonoAudio,
        int volumePercent,
        bool muted,
        double playbackSpeed)
    {
        ExperimentalAudioMode = experimentalAudioMode;
        ExperimentalMonoAudio = experimentalMonoAudio;
        VolumePercent = Math.Clamp(volumePercent, 0, 100);
        IsMuted = muted;
        PlaybackSpeed = playbackSpeed;
        OnChanged();
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
