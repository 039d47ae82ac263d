/*
 * Drives the account form and the login form through login, registration and password-reset modes.
 * It validates input, requests email verification codes and submits the result to the license
 * client. Mode switches rewrite the fields' visibility, text and enabled state, and reset the
 * per-form flags: register mode, reset mode, code-sent, retry-after and pending. In register and
 * reset modes a code must be sent before submit is enabled. The retry-after time sets a cooldown,
 * and a one-second dispatcher timer redraws each send button's countdown. A successful login or
 * registration refreshes the license, promotions and payment products, then moves the UI to
 * playback.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.UI.Notifications;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using NativeAotPlayer.Core.Licensing;
using Windows.Storage;
using UiColor = Windows.UI.Color;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// Puts the account form into login or registration mode. The verification flags, the
    /// retry-after time and the code box are cleared first, so a code or cooldown from an earlier
    /// mode never carries over. Password fields keep what was typed, unlike
    /// SetAccountPasswordResetMode, which clears them.
    /// </summary>
    private void SetAccountMode(bool register)
    {
        _accountRegisterMode = register;
        _accountPasswordResetMode = false;
        _accountVerificationCodeSent = false;
        _accountVerificationRetryAfter = null;
        AccountVerificationCodeTextBox.Text = string.Empty;

        AccountFormTitleText.Text = register ? "创建账号" : "账号登录";
        AccountEmailTextBox.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        AccountUserNameTextBox.Visibility = Visibility.Visible;
        AccountUserNameTextBox.Header = register ? "用户名" : "用户名或邮箱";
        AccountUserNameTextBox.PlaceholderText = register ? "请输入用户名" : "请输入用户名或邮箱";
        AccountUserNameHintText.Text = register ? "用户名长度为 3-64 个字符。" : "支持使用用户名或邮箱登录。";
        AccountUserNameHintText.Visibility = Visibility.Visible;
        AccountEmailHintText.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        AccountReferralCodeTextBox.Text = string.Empty;
        AccountReferralExpander.IsExpanded = false;
        AccountReferralExpander.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        AccountPasswordHintText.Text = "密码长度为 8-128 位，且必须包含字母和数字。";
        AccountPasswordHintText.Foreground = GetThemeBrush("BelvoDexTextTertiaryBrush");
        AccountPasswordHintText.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        AccountConfirmPasswordHintText.Visibility = Visibility.Collapsed;
        AccountPasswordBox.Header = "密码";
        AccountConfirmPasswordBox.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        // The code-sent flag was set to false above, so this always collapses the code box and its
        // hint on a mode switch.
        AccountVerificationCodeTextBox.Visibility = _accountVerificationCodeSent ? Visibility.Visible : Visibility.Collapsed;
        AccountVerificationCodeHintText.Visibility = AccountVerificationCodeTextBox.Visibility;
        AccountSendVerificationCodeButton.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        // Registration starts with submit disabled, and SendAccountVerificationCodeAsync enables
        // it once a code is sent. Login needs no code, so submit is enabled at once.
        AccountSendVerificationCodeButton.IsEnabled = register;
        AccountSendVerificationCodeButton.Content = "发送验证码";
        AccountSubmitButton.Content = register ? "确认注册并登录" : "登录";
        AccountSubmitButton.IsEnabled = !register;
        AccountForgotPasswordButton.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
        AccountForgotPasswordButton.Content = "忘记密码";
        AccountLoginModeButton.Visibility = Visibility.Visible;
        AccountRegisterModeButton.Visibility = Visibility.Visible;
        // The two mode buttons swap primary and secondary styles so the active mode shows as the
        // primary button.
        AccountLoginModeButton.Style = register
            ? (Style)Application.Current.Resources["BelvoDexSecondaryButtonStyle"]
            : (Style)Application.Current.Resources["BelvoDexPrimaryButtonStyle"];
        AccountRegisterModeButton.Style = register
            ? (Style)Application.Current.Resources["BelvoDexPrimaryButtonStyle"]
            : (Style)Application.Current.Resources["BelvoDexSecondaryButtonStyle"];
        AccountFormStatusText.Text = register ? "填写用户名、邮箱和密码后，点击邮箱旁的“发送验证码”。" : string.Empty;
    }

    /// <summary>
    /// Returns null for a blank code so the caller falls back to its plain success text. Otherwise
    /// it returns a status line that starts from a successful login, because it only runs after
    /// LoginAsync. Only LicenseClientException and HttpRequestException are caught and turned into
    /// messages, so a binding failure doesn't undo the login. Any other exception propagates out of
    /// this method.
    /// </summary>
    private async Task<string?> TryBindReferralAsync(string referralCode, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(referralCode))
        {
            return null;
        }

        try
        {
            await _licenseClient.BindReferralAsync(referralCode, cancellationToken);
            TrackEvent("referral_bound");
            return "登录成功，邀请码已绑定。";
        }
        catch (NativeAotPlayer.Core.Licensing.LicenseClientException exception)
        {
            _logger.Error("邀请码绑定失败。", exception);
            return $"登录成功，但邀请码未绑定：{GetReferralBindingFailureReason(exception.ApiCode)}";
        }
        catch (HttpRequestException exception)
        {
            _logger.Error("邀请码绑定时无法连接授权服务器。", exception);
            return "登录成功，但邀请码未绑定：无法连接授权服务。";
        }
    }

    /// <summary>
    /// Maps the server's API code to a reason by a case-insensitive substring test. The first match
    /// wins, so the order of the checks matters. A null or unknown code falls through to the
    /// generic reason; for example, a code containing "SelfReferral" picks the second message.
    /// </summary>
    private static string GetReferralBindingFailureReason(string? apiCode)
    {
        if (apiCode?.Contains("InvalidCode", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "邀请码无效。";
        }

        if (apiCode?.Contains("SelfReferral", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "不能使用自己的邀请码。";
        }

        if (apiCode?.Contains("AlreadyBound", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "该账号已经绑定过邀请码。";
        }

        if (apiCode?.Contains("PaidAccountCannotBind", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "付费账号不能绑定邀请码。";
        }

        return "邀请码不可用。";
    }

    /// <summary>
    /// Switches to password reset. Passwords and the code are cleared so a half-typed reset can't
    /// be reused. The user-name box is hidden because reset works by email alone. The mode buttons
    /// are hidden, and the forgot-password button is relabelled to return to login. Submit stays
    /// disabled until a code is sent.
    /// </summary>
    private void SetAccountPasswordResetMode()
    {
        AccountPasswordBox.Password = string.Empty;
        AccountConfirmPasswordBox.Password = string.Empty;
        AccountVerificationCodeTextBox.Text = string.Empty;
        _accountRegisterMode = false;
        _accountPasswordResetMode = true;
        _accountVerificationCodeSent = false;
        _accountVerificationRetryAfter = null;
        AccountFormTitleText.Text = "重置密码";
        AccountEmailTextBox.Visibility = Visibility.Visible;
        AccountUserNameTextBox.Visibility = Visibility.Collapsed;
        AccountUserNameHintText.Visibility = Visibility.Collapsed;
        AccountEmailHintText.Visibility = Visibility.Visible;
        AccountReferralCodeTextBox.Text = string.Empty;
        AccountReferralExpander.IsExpanded = false;
        AccountReferralExpander.Visibility = Visibility.Collapsed;
        AccountPasswordBox.Header = "新密码";
        AccountPasswordHintText.Text = "密码长度为 8-128 位，且必须包含字母和数字。";
        AccountPasswordHintText.Foreground = GetThemeBrush("BelvoDexTextTertiaryBrush");
        AccountPasswordHintText.Visibility = Visibility.Visible;
        AccountConfirmPasswordBox.Visibility = Visibility.Visible;
        AccountConfirmPasswordHintText.Visibility = Visibility.Collapsed;
        AccountVerificationCodeTextBox.Visibility = Visibility.Collapsed;
        AccountVerificationCodeHintText.Visibility = Visibility.Collapsed;
        AccountSendVerificationCodeButton.Visibility = Visibility.Visible;
        AccountSendVerificationCodeButton.IsEnabled = true;
        AccountSendVerificationCodeButton.Content = "发送验证码";
        AccountSubmitButton.Content = "确认重置密码";
        AccountSubmitButton.IsEnabled = false;
        AccountLoginModeButton.Visibility = Visibility.Collapsed;
        AccountRegisterModeButton.Visibility = Visibility.Collapsed;
        AccountForgotPasswordButton.Visibility = Visibility.Visible;
        AccountForgotPasswordButton.Content = "返回登录";
        AccountFormStatusText.Text = "输入注册邮箱和新密码后，点击邮箱旁的“发送验证码”。";
    }

    /// <summary>
    /// Chooses between the sign-in form and the signed-in card based on whether the license client
    /// has a current user.
    /// </summary>
    private void ApplyAccountPageState()
    {
        var user = _licenseClient.CurrentUser;
        var signedIn = user is not null;
        AccountFormCard.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountSignedInCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        // With no user, the status text is cleared and the password and device buttons are hidden.
        // It returns before ApplyLoginGateState runs.
        if (user is null)
        {
            AccountFormStatusText.Text = string.Empty;
            AccountChangePasswordButton.Visibility = Visibility.Collapsed;
            AccountManageDevicesButton.Visibility = Visibility.Collapsed;
            return;
        }

        AccountPageSubtitleText.Text = "管理账号资料、密码与登录设备；会员权益与套餐请前往“会员与权益”。";
        AccountSignedInUserText.Text = user.UserName;
        // A user without an email shows a placeholder instead of an empty line.
        AccountSignedInEmailText.Text = user.Email ?? "未设置邮箱";
        AccountStatusText.Text = user.IsActive ? "账号状态：正常" : "账号状态：已停用，请联系客服";
        // IsActive picks both the status wording and the success or danger brush.
        AccountStatusText.Foreground = GetThemeBrush(user.IsActive ? "BelvoDexSuccessBrush" : "BelvoDexDangerBrush");
        AccountChangePasswordButton.Visibility = Visibility.Visible;
        AccountManageDevicesButton.Visibility = Visibility.Visible;
        ApplyLoginGateState();
    }

    /// <summary>
    /// Marshals through RunOnUi so license-operation callbacks can report status from any thread.
    /// </summary>
    private void SetAccountStatus(string message)
    {
        RunOnUi(() => AccountFormStatusText.Text = message);
    }

    private void SetLoginStatus(string message)
    {
        RunOnUi(() => LoginFormStatusText.Text = message);
    }

    /// <summary>
    /// Forwards to SetLoginStatus and adds no styling of its own.
    /// </summary>
    private void SetLoginErrorStatus(string message)
    {
        SetLoginStatus(message);
    }

    /// <summary>密码校验：8-128 位，且同时包含字母和数字。</summary>
    private static bool IsPasswordValid(string password)
    {
        // Length counts UTF-16 code units. char.IsLetter also accepts non-ASCII letters. For
        // example, "abc12345" passes with length 8, while "abcdefgh" fails because it has no
        // digit.
        var length = password.Length;
        return length >= 8 && length <= 128
            && password.Any(char.IsLetter)
            && password.Any(char.IsDigit);
    }

    /// <summary>
    /// Rounds the remaining time up and clamps it at zero, so null or past times give 0. For
    /// example, 4.3 seconds left gives 5, and 0.2 seconds still shows 1 instead of re-enabling
    /// early.
    /// </summary>
    private static int GetRetryAfterSeconds(DateTime? retryAfter)
    {
        return retryAfter is null
            ? 0
            : Math.Max(0, (int)Math.Ceiling((retryAfter.Value.ToUniversalTime() - DateTime.UtcNow).TotalSeconds));
    }

    /// <summary>
    /// Stores the server time in UTC. Local and Unspecified kinds are converted as local time,
    /// which matches the ToUniversalTime call in GetRetryAfterSeconds.
    /// </summary>
    private static DateTime NormalizeRetryAfter(DateTime retryAfter)
        => retryAfter.Kind == DateTimeKind.Utc ? retryAfter : retryAfter.ToUniversalTime();

    /// <summary>
    /// Creates a new repeating one-second timer on the window's dispatcher queue, so ticks run on
    /// the UI thread and can touch controls directly.
    /// </summary>
    private void StartVerificationCodeTimer()
    {
        _verificationCodeTimer = _dispatcherQueue.CreateTimer();
        _verificationCodeTimer.Interval = TimeSpan.FromSeconds(1);
        _verificationCodeTimer.IsRepeating = true;
        _verificationCodeTimer.Tick += OnVerificationCodeTimerTick;
        _verificationCodeTimer.Start();
    }

    private void OnVerificationCodeTimerTick(DispatcherQueueTimer sender, object args)
    {
        ApplyVerificationCodeButtonState();
    }

    /// <summary>
    /// Each tick redraws both forms' send buttons, so one timer serves the login and account
    /// countdowns alike.
    /// </summary>
    private void ApplyVerificationCodeButtonState()
    {
        ApplyVerificationCodeButtonState(LoginSendVerificationCodeButton, _loginVerificationRetryAfter, _loginCodeSendPending);
        ApplyVerificationCodeButtonState(AccountSendVerificationCodeButton, _accountVerificationRetryAfter, _accountCodeSendPending);
    }

    /// <summary>
    /// A pending send takes priority over the countdown. The button is enabled only when nothing is
    /// pending and no seconds remain; for example, 30 seconds left shows a disabled resend label
    /// with 30 in it.
    /// </summary>
    private static void ApplyVerificationCodeButtonState(Button button, DateTime? retryAfter, bool sendPending)
    {
        var seconds = GetRetryAfterSeconds(retryAfter);
        button.IsEnabled = !sendPending && seconds == 0;
        button.Content = sendPending
            ? "正在发送..."
            : seconds > 0
                ? $"重新发送 ({seconds}秒)"
                : "发送验证码";
    }

    /// <summary>
    /// Does nothing while a send is in flight, during the cooldown, or in plain login mode, where
    /// no code is needed. This keeps repeated clicks from sending more than one request.
    /// </summary>
    private async Task SendLoginVerificationCodeAsync()
    {
        if (_loginCodeSendPending || GetRetryAfterSeconds(_loginVerificationRetryAfter) > 0 || (!_loginRegisterMode && !_loginPasswordResetMode))
        {
            return;
        }

        var userName = LoginUserNameTextBox.Text.Trim();
        var email = LoginEmailTextBox.Text.Trim();
        var password = LoginPasswordBox.Password;
        // Only registration checks the user name. Reset requests a code by email alone.
        if (_loginRegisterMode && (userName.Length is < 3 or > 64))
        {
            SetLoginErrorStatus("用户名长度需要为 3-64 个字符。");
            return;
        }

        if (string.IsNullOrWhiteSpace(email) || email.Length > 256 || !email.Contains('@', StringComparison.Ordinal))
        {
            SetLoginErrorStatus("请输入有效的邮箱地址。");
            return;
        }

        // 注册时必须先满足密码要求，才允许发送验证码。
        if (_loginRegisterMode && !IsPasswordValid(password))
        {
            LoginPasswordHintText.Text = "请先填写符合要求的密码（8-128 位，且必须包含字母和数字）。";
            LoginPasswordHintText.Foreground = GetThemeBrush("BelvoDexDangerBrush");
            LoginPasswordHintText.Visibility = Visibility.Visible;
            SetLoginErrorStatus("请先填写符合要求的密码，再发送验证码。");
            LoginPasswordBox.Focus(FocusState.Programmatic);
            return;
        }

        // Disabling the register and forgot-password buttons keeps the mode from changing while
        // the request runs. The lambda reads _loginPasswordResetMode after the await starts.
        _loginCodeSendPending = true;
        LoginRegisterButton.IsEnabled = false;
        LoginForgotPasswordButton.IsEnabled = false;
        ApplyVerificationCodeButtonState();
        var sent = false;
        var retryAfter = default(DateTime);
        // sent and retryAfter are captured locals, set only once the client call has returned
        // inside the lambda. If RunLicenseOperationAsync returns without running it to that point,
        // sent stays false. Failure text is routed to SetLoginStatus, with showFailure set to
        // false.
        await RunLicenseOperationAsync("正在发送验证码...", async cancellationToken =>
        {
            retryAfter = _loginPasswordResetMode
                ? (await _licenseClient.SendPasswordResetCodeAsync(email, cancellationToken)).RetryAfter
                : (await _licenseClient.SendRegistrationCodeAsync(userName, email, password, cancellationToken)).RetryAfter;
            sent = true;
            TrackEvent("verification_code_sent");
        }, showFailure: false, SetLoginStatus);
        // The pending flag and buttons are restored whatever the outcome. A failed send only
        // redraws the send button, so it comes back as soon as no cooldown is left.
        _loginCodeSendPending = false;
        LoginRegisterButton.IsEnabled = true;
        LoginForgotPasswordButton.IsEnabled = true;
        if (!sent)
        {
            ApplyVerificationCodeButtonState();
            return;
        }

        // The server's retry-after starts the cooldown that the timer counts down.
        _loginVerificationRetryAfter = NormalizeRetryAfter(retryAfter);
        _loginVerificationCodeSent = true;
        LoginVerificationCodeTextBox.Text = string.Empty;
        LoginVerificationCodeTextBox.Visibility = Visibility.Visible;
        LoginVerificationCodeHintText.Visibility = Visibility.Visible;
        // Submit is enabled only here, which enforces the rule that a code must be sent before
        // submitting.
        LoginSubmitButton.IsEnabled = true;
        ApplyVerificationCodeButtonState();
        LoginVerificationCodeTextBox.Focus(FocusState.Programmatic);
        // The reset message is worded the same whether or not the email exists.
        SetLoginStatus(_loginPasswordResetMode
            ? "如果该邮箱已注册，验证码将发送至你的邮箱。"
            : "验证码已发送，请查收邮件（包括垃圾邮件文件夹），输入验证码后确认。");
    }

    /// <summary>
    /// Account-page version of SendLoginVerificationCodeAsync, with the same guards, validation
    /// order and cooldown handling. It uses the account controls and flags and reports through
    /// SetAccountStatus.
    /// </summary>
    private async Task SendAccountVerificationCodeAsync()
    {
        if (_accountCodeSendPending || GetRetryAfterSeconds(_accountVerificationRetryAfter) > 0 || (!_accountRegisterMode && !_accountPasswordResetMode))
        {
            return;
        }

        var userName = AccountUserNameTextBox.Text.Trim();
        var email = AccountEmailTextBox.Text.Trim();
        var password = AccountPasswordBox.Password;
        if (_accountRegisterMode && (userName.Length is < 3 or > 64))
        {
            SetAccountStatus("用户名长度需要为 3-64 个字符。");
            return;
        }

        if (string.IsNullOrWhiteSpace(email) || email.Length > 256 || !email.Contains('@', StringComparison.Ordinal))
        {
            SetAccountStatus("请输入有效的邮箱地址。");
            return;
        }

        // 注册时必须先满足密码要求，才允许发送验证码。
        if (_accountRegisterMode && !IsPasswordValid(password))
        {
            AccountPasswordHintText.Text = "请先填写符合要求的密码（8-128 位，且必须包含字母和数字）。";
            AccountPasswordHintText.Foreground = GetThemeBrush("BelvoDexDangerBrush");
            AccountPasswordHintText.Visibility = Visibility.Visible;
            SetAccountStatus("请先填写符合要求的密码，再发送验证码。");
            AccountPasswordBox.Focus(FocusState.Programmatic);
            return;
        }

        // Both mode buttons and the forgot-password button are locked so _accountPasswordResetMode
        // can't change under the running request.
        _accountCodeSendPending = true;
        AccountLoginModeButton.IsEnabled = false;
        AccountRegisterModeButton.IsEnabled = false;
        AccountForgotPasswordButton.IsEnabled = false;
        ApplyVerificationCodeButtonState();
        var sent = false;
        var retryAfter = default(DateTime);
        await RunLicenseOperationAsync("正在发送验证码...", async cancellationToken =>
        {
            retryAfter = _accountPasswordResetMode
                ? (await _licenseClient.SendPasswordResetCodeAsync(email, cancellationToken)).RetryAfter
                : (await _licenseClient.SendRegistrationCodeAsync(userName, email, password, cancellationToken)).RetryAfter;
            sent = true;
            TrackEvent("verification_code_sent");
        }, showFailure: false, SetAccountStatus);
        _accountCodeSendPending = false;
        AccountLoginModeButton.IsEnabled = true;
        AccountRegisterModeButton.IsEnabled = true;
        AccountForgotPasswordButton.IsEnabled = true;
        if (!sent)
        {
            ApplyVerificationCodeButtonState();
            return;
        }

        _accountVerificationRetryAfter = NormalizeRetryAfter(retryAfter);
        _accountVerificationCodeSent = true;
        AccountVerificationCodeTextBox.Text = string.Empty;
        AccountVerificationCodeTextBox.Visibility = Visibility.Visible;
        AccountVerificationCodeHintText.Visibility = Visibility.Visible;
        AccountSubmitButton.IsEnabled = true;
        ApplyVerificationCodeButtonState();
        AccountVerificationCodeTextBox.Focus(FocusState.Programmatic);
        SetAccountStatus(_accountPasswordResetMode
            ? "如果该邮箱已注册，验证码将发送至你的邮箱。"
            : "验证码已发送，请查收邮件（包括垃圾邮件文件夹），输入验证码后确认。");
    }

    /// <summary>
    /// Validates the login form for its current mode and runs a login, a registration plus login,
    /// or a password reset. _loginSubmitPending drops repeated clicks until the operation returns.
    /// </summary>
    private async Task StartLoginSubmitAsync()
    {
        if (_loginSubmitPending)
        {
            return;
        }

        var userName = LoginUserNameTextBox.Text.Trim();
        var email = LoginEmailTextBox.Text.Trim();
        var password = LoginPasswordBox.Password;
        var confirmPassword = LoginConfirmPasswordBox.Password;
        var verificationCode = LoginVerificationCodeTextBox.Text.Trim();
        // A referral code is read only when registering, so text left in the box is ignored for
        // login or reset.
        var referralCode = _loginRegisterMode ? LoginReferralCodeTextBox.Text.Trim() : string.Empty;
        if (_loginRegisterMode && userName.Length is < 3 or > 64)
        {
            SetLoginErrorStatus("用户名长度需要为 3-64 个字符。");
            return;
        }

        // A plain login accepts a user name or an email, so it allows up to 256 characters instead
        // of 64.
        if (!_loginRegisterMode && !_loginPasswordResetMode && userName.Length is < 3 or > 256)
        {
            SetLoginErrorStatus("用户名或邮箱长度需要为 3-256 个字符。");
            return;
        }

        if (_loginRegisterMode || _loginPasswordResetMode)
        {
            if (string.IsNullOrWhiteSpace(email) || email.Length > 256 || !email.Contains('@', StringComparison.Ordinal))
            {
                SetLoginErrorStatus("请输入有效的邮箱地址。");
                return;
            }
        }

        // Needs both a code sent in this mode and a typed code. The code-sent flag resets on every
        // mode switch, so an old code can't be submitted.
        if ((_loginRegisterMode || _loginPasswordResetMode) && (!_loginVerificationCodeSent || string.IsNullOrWhiteSpace(verificationCode)))
        {
            SetLoginErrorStatus("请先点击“发送验证码”，再输入验证码。");
            return;
        }

        // The password rule also applies to a plain login, so an invalid password is rejected
        // before any network call.
        if (!IsPasswordValid(password))
        {
            SetLoginErrorStatus("密码长度需要为 8-128 位，且必须包含字母和数字。");
            return;
        }

        if ((_loginRegisterMode || _loginPasswordResetMode)
            && !string.IsNullOrWhiteSpace(verificationCode)
            && !string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            SetLoginErrorStatus("两次输入的密码不一致。");
            return;
        }

        _loginSubmitPending = true;
        LoginSubmitButton.IsEnabled = false;
        LoginRegisterButton.IsEnabled = false;
        SetLoginStatus(_loginPasswordResetMode ? "正在重置密码..." : _loginRegisterMode ? "正在注册并登录..." : "正在登录...");
        await RunLicenseOperationAsync(
            _loginPasswordResetMode ? "正在重置密码..." : _loginRegisterMode ? "正在注册并登录..." : "正在登录...",
            async cancellationToken =>
            {
                // A reset confirms the new password, clears local authentication and puts the form
                // back in login mode. It returns without logging in, so the user signs in again
                // with the new password.
                if (_loginPasswordResetMode)
                {
                    await _licenseClient.ConfirmPasswordResetAsync(email, verificationCode, password, cancellationToken);
                    _licenseClient.ClearLocalAuthentication();
                    RunOnUi(() =>
                    {
                        LoginEmailTextBox.Text = string.Empty;
                        LoginPasswordBox.Password = string.Empty;
                        LoginConfirmPasswordBox.Password = string.Empty;
                        LoginVerificationCodeTextBox.Text = string.Empty;
                        SetLoginMode(false);
                    });
                    SetLoginStatus("密码已重置，请使用新密码登录。");
                    return;
                }

                // Registration is confirmed with the email and code first, then LoginAsync below
                // signs in with the user name and password.
                if (_loginRegisterMode)
                {
                    await _licenseClient.ConfirmRegistrationAsync(email, verificationCode, cancellationToken);
                }

                await _licenseClient.LoginAsync(userName, password, cancellationToken);
                // Referral binding runs only after a successful login in register mode. Its
                // failures come back as a message and don't abort the flow.
                var referralBindingMessage = _loginRegisterMode
                    ? await TryBindReferralAsync(referralCode, cancellationToken)
                    : null;
                // The license is refreshed, then promotion messages are synced from it, then
                // payment products are loaded, before any UI changes.
                var license = await RefreshLicenseAsync(cancellationToken);
                await SyncAssignedPromotionMessagesAsync(license, cancellationToken);
                await RefreshPaymentProductsAsync(cancellationToken);
                // UI updates are marshalled to the UI thread. Navigation to playback and resuming
                // pending playback happen only after all refreshes are done.
                RunOnUi(() =>
                {
                    ApplyAccountPageState();
                    ApplyLoginGateState();
                    NavigateToPage("Playback");
                    FocusPlaybackAddress();
                    ResumePendingPlaybackIfAny();
                });
                TrackEvent(_loginRegisterMode ? "registration_completed" : "login_completed");
                // Shows the referral outcome when there is one, and otherwise a plain success
                // message.
                SetLoginStatus(referralBindingMessage ?? "登录成功。");
            },
            showFailure: false,
            SetLoginStatus);
        // Clears the pending flag and re-enables submit and register after the operation returns,
        // whether it succeeded or not.
        _loginSubmitPending = false;
        RunOnUi(() =>
        {
            LoginSubmitButton.IsEnabled = true;
            LoginRegisterButton.IsEnabled = true;
        });
    }
}
