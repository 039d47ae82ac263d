/*
 * Tests give PlaybackStatusViewModel a delegate that returns the current PlaybackSnapshot and
 * check the labels, stage, buttons and level meters it derives from that snapshot. Changing the
 * captured snapshot and calling Refresh stands for a coordinator update. UpdateLicenseInfo
 * supplies the entitlement line, choosing between the snapshot's billing mode and the licence
 * summary. SynchronizeAudioSettings supplies the channel, volume and mode lines.
 */
using NativeAotPlayer.App.ViewModels;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;

namespace NativeAotPlayer.Tests;

public class PlaybackStatusViewModelTests
{
    /// <summary>
    /// In the Refresh test, 180 surfaces as "180 ms" and the meters read 100 and 40, so the left
    /// value of 130 is capped at 100.
    /// </summary>
    private static readonly AudioPlaybackSnapshot s_sounding = new(true, true, 180, 130, 40);

    /// <summary>
    /// 3723 seconds is 1 h 2 min 3 s, which the model formats as 01:02:03. The channel count
    /// defaults to stereo unless a test overrides it.
    /// </summary>
    private static PlaybackSnapshot Snapshot(
        PlaybackState state,
        string message = "",
        PlaybackBillingMode? billing = null,
        long timedRemaining = 0,
        bool canPause = false,
        int channels = 2) =>
        new(state, message, TimeSpan.FromSeconds(3723), true, 48000, channels, billing, timedRemaining, canPause, s_sounding);

    [Fact]
    public void Refresh_reads_the_coordinators_current_snapshot_and_reports_the_change()
    {
        var current = Snapshot(PlaybackState.Idle);
        // The delegate closes over current, so reassigning the variable changes what the next
        // Refresh reads without rebuilding the model.
        var model = new PlaybackStatusViewModel(() => current, false, false);
        var changes = 0;
        model.Changed += (_, _) => changes++;

        current = Snapshot(PlaybackState.Playing, canPause: true);
        // A single Refresh raises Changed exactly once and recomputes every derived property from
        // the new snapshot.
        model.Refresh();

        Assert.Equal(1, changes);
        Assert.Equal(("声音播放中", "01:02:03", "180 ms"), (model.StatusText, model.ElapsedText, model.LatencyText));
        Assert.True(model.ShowAudioLevels);
        Assert.Equal((100, 40), (model.LeftLevel, model.RightLevel));
    }

    /// <summary>
    /// Pause needs both the Playing state and canPause, Resume appears only when Paused, and Stop
    /// is enabled from Capturing onward but not in Idle or Failed. In the Failed row the label
    /// depends on the message text, not just the state.
    /// </summary>
    [Theory]
    [InlineData(PlaybackState.Idle, "", false, "等待开始", PlaybackEnhancementStage.Waiting, false, false, false)]
    [InlineData(PlaybackState.Capturing, "", false, "正在获取音频", PlaybackEnhancementStage.Starting, false, false, true)]
    [InlineData(PlaybackState.Playing, "", true, "声音播放中", PlaybackEnhancementStage.Active, true, false, true)]
    [InlineData(PlaybackState.Playing, "", false, "声音播放中", PlaybackEnhancementStage.Active, false, false, true)]
    [InlineData(PlaybackState.Paused, "", true, "声音已暂停", PlaybackEnhancementStage.Waiting, false, true, true)]
    [InlineData(PlaybackState.Failed, "播放授权不可用", false, "授权不足", PlaybackEnhancementStage.Waiting, false, false, false)]
    public void Each_state_shows_its_label_stage_and_buttons(
        PlaybackState state, string message, bool canPause,
        string label, PlaybackEnhancementStage stage, bool pause, bool resume, bool stop)
    {
        // The constructor alone computes the properties, with no Refresh call needed.
        var model = new PlaybackStatusViewModel(() => Snapshot(state, message, canPause: canPause), false, false);

        Assert.Equal((label, stage), (model.StatusText, model.EnhancementStage));
        Assert.Equal((pause, resume, stop), (model.CanPause, model.CanResume, model.CanStop));
    }

    /// <summary>
    /// A Timed billing mode wins even when a calendar licence is active: 0 remaining seconds gives
    /// the used-up line, and 600 (10 minutes) gives the low-time line. Without a billing mode, a
    /// permanent licence comes first, then licence seconds (7200 shows as 2 h 0 min), and then the
    /// subscribe prompt. Only the Timed rows carry an action label.
    /// </summary>
    [Theory]
    [InlineData(PlaybackBillingMode.Timed, 0L, false, false, 0L, "时长已用完 · 充值后继续播放", "立即充值")]
    [InlineData(PlaybackBillingMode.Timed, 600L, true, false, 0L, "剩余时长不足 10 分钟 · 充值后不中断播放", "立即充值")]
    [InlineData(null, 0L, true, true, 0L, "永久权益，不限播放时长", null)]
    [InlineData(null, 0L, false, false, 7200L, "剩余时长 2 小时 0 分钟 · 播放时扣减，暂停不消耗", null)]
    [InlineData(null, 0L, false, false, 0L, "开通会员，解锁完整播放", null)]
    public void Licence_line_follows_the_billing_mode_then_the_licence(
        PlaybackBillingMode? billing, long sessionSeconds, bool calendarActive, bool permanent,
        long licenceSeconds, string text, string? action)
    {
        var model = new PlaybackStatusViewModel(() => Snapshot(PlaybackState.Playing, billing: billing, timedRemaining: sessionSeconds), false, false);

        // The calendar flag and licence seconds are passed both inside the summary and as separate
        // arguments, set to the same values.
        model.UpdateLicenseInfo(new LicenseSummary(calendarActive, null, "Active", 2, 1, licenceSeconds, permanent), calendarActive, licenceSeconds);

        Assert.Equal((text, action), (model.Entitlement.Text, model.Entitlement.ActionLabel));
    }

    [Fact]
    public void Calendar_licence_close_to_expiry_asks_for_renewal()
    {
        var model = new PlaybackStatusViewModel(() => Snapshot(PlaybackState.Idle), false, false);

        // An expiry 1.5 days away is shown as 2 days. Only the prefix is checked because the rest
        // of the text is not fixed by this test.
        model.UpdateLicenseInfo(new LicenseSummary(true, DateTime.UtcNow.AddDays(1.5), "Active", 2, 1), true, 0);

        Assert.StartsWith("即将到期 · 还剩 2 天", model.Entitlement.Text);
        Assert.Equal("立即续费", model.Entitlement.ActionLabel);
    }

    [Fact]
    public void Synchronised_audio_settings_drive_the_channel_volume_and_mode_lines()
    {
        var model = new PlaybackStatusViewModel(() => Snapshot(PlaybackState.Playing), false, false);
        // Before any sync the snapshot is stereo, so the mono toggle is off, the right meter is
        // shown, the volume reads 100% and the mode line carries 1x.
        Assert.Equal((false, true, "100%", "传统模式 · 1x"),
            (model.CanToggleMonoAudio, model.AudioChannel.ShowRightLevel, model.VolumeText, model.AudioModeText));

        // After this call the volume text still reads 100% while the mode line picks up the 1.05
        // rate.
        model.SynchronizeAudioSettings(false, false, 140, false, 1.05);
        Assert.Equal(("100%", "传统模式 · 1.05x"), (model.VolumeText, model.AudioModeText));

        // With the flags on, the mono toggle becomes available, the right meter hides and the
        // notice shows. The volume of 35 is kept in VolumePercent while the text switches to a
        // fixed label instead of a percentage.
        model.SynchronizeAudioSettings(true, true, 35, true, 1.05);
        Assert.Equal((true, false, true), (model.CanToggleMonoAudio, model.AudioChannel.ShowRightLevel, model.AudioChannel.ShowNotice));
        Assert.Equal((35, "已静音", "实验模式 · 自动倍速"), (model.VolumePercent, model.VolumeText, model.AudioModeText));
    }
}
