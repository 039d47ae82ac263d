/*
 * Drives login-related UI: the signed-in or guest state of the shell, the login form's login,
 * register and password-reset modes, and the player controls bound to the audio settings. Each
 * call to SetLoginMode clears verification state and the code box, so a mode change starts the
 * verification step over. ApplyPlayerControlState copies the current speed, volume, mute and
 * audio-mode fields into their controls.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using System;
using System.Globalization;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.Storage.Pickers;
using Windows.Graphics;
using WinRT.Interop;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace NativeAotPlayer.App.WinUi;

partial class MainWindow
{
    /// <summary>
    /// A guest has the license badge, device button and theme box collapsed. A signed-in user whose
    /// license summary is not yet known is shown as still being checked. A signed-in user with a
    /// known summary keeps whatever authorization status the shell already has, and nothing here
    /// makes the collapsed controls visible again.
    /// </summary>
    private void ApplyLoginGateState()
    {
        bool loggedIn = _licenseClient.CurrentUser is not null;
        EnsureModernShellVisible();
        if (!loggedIn)
        {
            LicenseStatusBadge.Visibility = Visibility.Collapsed;
            DeviceStatusButton.Visibility = Visibility.Collapsed;
            ThemeComboBox.Visibility = Visibility.Collapsed;
            ModernPlayerShell.SetAuthorizationStatus(
                "未登录",
                "登录后查看授权",
                AuthorizationStatusTier.None,
                false);
        }
        else if (!_licenseSummaryKnown)
        {
            ModernPlayerShell.SetAuthorizationStatus(
                _licenseClient.CurrentUser!.UserName,
                "授权查询中…",
                AuthorizationStatusTier.None,
                false);
        }
        LoginRestoreStatusText.Text = loggedIn
            ? "已登录：" + _licenseClient.CurrentUser!.UserName
            : "可以先输入直播链接，播放前再登录。";
    }

    /// <summary>
    /// The one-argument overload can select login or register, never password reset.
    /// </summary>
    private void SetLoginMode(bool register)
    {
        SetLoginMode(register, false);
    }

    private void SetLoginPasswordResetMode()
    {
        // The password and code boxes are cleared before switching, so nothing typed in another
        // mode carries into a reset.
        LoginPasswordBox.Password = string.Empty;
        LoginConfirmPasswordBox.Password = string.Empty;
        LoginVerificationCodeTextBox.Text = string.Empty;
        SetLoginMode(false, true);
    }

    /// <summary>
    /// Password reset takes precedence over register in the title and submit text. Email,
    /// confirm-password and send-code controls show in both register and reset. Submit is enabled
    /// only in plain login mode and stays disabled here for the other two.
    /// </summary>
    private void SetLoginMode(bool register, bool passwordReset)
    {
        _loginRegisterMode = register;
        _loginPasswordResetMode = passwordReset;
        _loginVerificationCodeSent = false;
        _loginVerificationRetryAfter = null;
        LoginVerificationCodeTextBox.Text = string.Empty;
        LoginModeTitleText.Text = passwordReset ? "找回 AudioX 密码" : register ? "创建 AudioX 账号" : "登录 AudioX";
        LoginEmailTextBox.Visibility = register || passwordReset ? Visibility.Visible : Visibility.Collapsed;
        LoginUserNameTextBox.Visibility = passwordReset ? Visibility.Collapsed : Visibility.Visible;
        LoginUserNameTextBox.Header = register ? "用户名" : "用户名或邮箱";
        LoginUserNameTextBox.PlaceholderText = register ? "请输入用户名" : "请输入用户名或邮箱";
        LoginUserNameHintText.Text = register ? "用户名长度为 3-64 个字符。" : "支持使用用户名或邮箱登录。";
        LoginUserNameHintText.Visibility = passwordReset ? Visibility.Collapsed : Visibility.Visible;
        LoginEmailHintText.Visibility = register || passwordReset ? Visibility.Visible : Visibility.Collapsed;
        LoginReferralCodeTextBox.Text = string.Empty;
        LoginReferralExpander.IsExpanded = false;
        LoginReferralExpander.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        LoginPasswordBox.Header = passwordReset ? "新密码" : "密码";
        LoginPasswordHintText.Visibility = register || passwordReset ? Visibility.Visible : Visibility.Collapsed;
        LoginConfirmPasswordBox.Visibility = register || passwordReset ? Visibility.Visible : Visibility.Collapsed;
        // _loginVerificationCodeSent was set to false above, so the code box and its hint always
        // collapse on a mode change.
        LoginVerificationCodeTextBox.Visibility = _loginVerificationCodeSent ? Visibility.Visible : Visibility.Collapsed;
        LoginVerificationCodeHintText.Visibility = _loginVerificationCodeSent ? Visibility.Visible : Visibility.Collapsed;
        LoginSendVerificationCodeButton.Visibility = register || passwordReset ? Visibility.Visible : Visibility.Collapsed;
        LoginSendVerificationCodeButton.IsEnabled = register || passwordReset;
        LoginSendVerificationCodeButton.Content = "发送验证码";
        LoginSubmitButton.Content = passwordReset ? "确认重置密码" : register ? "确认注册并登录" : "登录";
        LoginSubmitButton.IsEnabled = !register && !passwordReset;
        LoginForgotPasswordButton.Visibility = passwordReset ? Visibility.Collapsed : Visibility.Visible;
        LoginRegisterButton.Visibility = Visibility.Visible;
        LoginRegisterButton.Content = passwordReset ? "返回登录" : register ? "返回登录" : "创建账号";
        LoginStorageStatusText.Text = "在线模式由平台确认注册、登录和会员状态。";
        LoginFormStatusText.Text = string.Empty;
    }

    private void ApplyPlayerControlState()
    {
        // Each _ignore flag is true only while its switch's IsOn is set from the field, which lets
        // code reading the flag tell this update from a user toggle.
        _ignoreAudioToggle = true;
        PlayerExperimentalModeSwitch.IsOn = _experimentalAudioMode;
        _ignoreAudioToggle = false;
        _ignoreMonoAudioToggle = true;
        PlayerMonoChannelSwitch.IsOn = _experimentalMonoAudio;
        _ignoreMonoAudioToggle = false;
        // The mono switch is usable and visible only in experimental mode, and all four speed
        // buttons are hidden in that mode.
        PlayerMonoChannelSwitch.IsEnabled = _experimentalAudioMode;
        SpeedButton10.Visibility = _experimentalAudioMode ? Visibility.Collapsed : Visibility.Visible;
        SpeedButton105.Visibility = SpeedButton10.Visibility;
        SpeedButton11.Visibility = SpeedButton10.Visibility;
        SpeedButton12.Visibility = SpeedButton10.Visibility;
        PlayerMonoChannelSwitch.Visibility = _experimentalAudioMode ? Visibility.Visible : Visibility.Collapsed;
        ExperimentModeHintText.Text = _experimentalAudioMode
            ? "实验模式 · 自动倍速加速，倍速按钮已收起"
            : "传统模式 · 可手动调节倍速";
        PlayerExperimentNoticePanel.Visibility = _experimentalAudioMode ? Visibility.Visible : Visibility.Collapsed;
        PlayerExperimentNoticeText.Text = "实验模式会自动加速播放并丢弃约 50% 的原始数据，降低数据量，让处理和加载更加极致。" +
                                      "通常直播间左右声道相同，不影响使用；若出现音频问题，请切回双声道。";
        // The volume text shows the same percentage given to the slider, for example 80 gives
        // "80%".
        VolumeSlider.Value = _playerVolumePercent;
        VolumeValueText.Text = _playerVolumePercent + "%";
        MuteButton.Content = _playerMuted ? "取消静音" : "静音";
        Button[] speedButtons = { SpeedButton10, SpeedButton105, SpeedButton11, SpeedButton12 };
        foreach (Button button in speedButtons)
        {
            // The button whose Tag parses to the current speed within 0.001 is highlighted.
            // The tags are parsed with the invariant culture, as the click handler parses them.
            if (button.Tag is string tag &&
                double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out double speed) &&
                Math.Abs(speed - _playerSpeed) < 0.001)
            {
                button.Style = (Style)Application.Current.Resources["BelvoDexPrimaryButtonStyle"];
            }
            else
            {
                button.Style = (Style)Application.Current.Resources["BelvoDexQuietButtonStyle"];
            }
        }
    }
}
