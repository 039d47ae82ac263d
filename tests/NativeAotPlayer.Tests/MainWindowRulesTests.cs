/*
 * Theory tests for PlayerUiPolicy's pure functions, which turn licence state into the header label
 * and the shell status lines. Every case compares exact text, so changing any label's wording
 * breaks these tests.
 */
using NativeAotPlayer.Core;

namespace NativeAotPlayer.Tests;

/// <summary>
/// The licence-state rules MainWindow's RefreshLicenseAsync and the shell's authorization card rest on.
/// </summary>
public class MainWindowRulesTests
{
    /// <summary>
    /// A fixed clock is passed into GetActivityShellStatusLine, so the remaining time is computed
    /// against it and not the real time.
    /// </summary>
    private static readonly DateTime s_now = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(true, "Active", "授权有效")]
    [InlineData(true, "Expired", "授权已过期")]
    [InlineData(true, "Revoked", "授权已撤销")]
    [InlineData(true, "Suspended", "授权状态未知")]
    [InlineData(false, "Active", "未登录")]
    public void Server_licence_status_gives_the_header_label(bool signedIn, string status, string label)
    {
        Assert.Equal(label, PlayerUiPolicy.GetLicenseStatusLabel(signedIn, status));
    }

    [Theory]
    [InlineData("Revoked", true, true, "授权已撤销")]
    [InlineData("Expired", true, true, "授权已过期 · 点击续费")]
    [InlineData("Expired", false, true, "新用户 · 可享 30 分钟免费体验")]
    [InlineData("Expired", false, false, "时长已用完 · 充值续时")]
    [InlineData("Active", false, false, "暂无可用授权 · 点击开通会员")]
    public void Shell_line_without_usable_licence_puts_revoked_and_renewal_before_the_trial(
        string status, bool hadCalendar, bool trialAvailable, string line)
    {
        // The shell line is built from the header label, so both functions are chained here.
        var label = PlayerUiPolicy.GetLicenseStatusLabel(true, status);

        Assert.Equal(line, PlayerUiPolicy.GetNoLicenseShellStatusLine(label, hadCalendar, trialAvailable));
    }

    [Theory]
    [InlineData(90.5, false, "邀请体验中 · 剩余 1 分钟")]
    [InlineData(-1.0, true, "邀请体验已到期 · 尚有 30 分钟体验卡待激活")]
    [InlineData(-1.0, false, "暂无可用授权 · 点击开通会员")]
    [InlineData(null, true, "新用户 · 可享 30 分钟免费体验")]
    public void Shell_line_for_the_invitation_grant_counts_down_then_offers_the_trial_card(
        double? secondsLeft, bool trialAvailable, string line)
    {
        // A null expiry means there is no invitation grant at all.
        DateTime? expiresAt = secondsLeft is { } seconds ? s_now.AddSeconds(seconds) : null;

        Assert.Equal(line, PlayerUiPolicy.GetActivityShellStatusLine(expiresAt, trialAvailable, s_now));
    }
}
