/*
 * Drives the account sign-in, registration and password-reset submission, the online licence query
 * and logout, and builds the list of purchasable licence plans as clickable option buttons.
 * Account submission validates the form, then runs server calls in order through
 * RunLicenseOperationAsync: confirm, then log in, then bind a referral, then refresh the licence,
 * promotions and plans. RefreshPaymentProductsAsync shows a loading state, fetches the plans and
 * hands them to RenderPaymentProductOptions, which sorts them into the timed and calendar panels.
 * Each plan becomes a button built by CreatePaymentProductButton that carries its product in Tag
 * and a hidden tagged badge that FindPlanCheckBadge can find later.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using NativeAotPlayer.Core.Licensing;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow
{
    /// <summary>
    /// Handles one press of the account submit button in whichever mode is active: login,
    /// registration or password reset. The rules differ by mode, and every check returns early with
    /// a status message without disabling the form.
    /// </summary>
    private async Task StartAccountSubmitAsync()
    {
        // Re-entrancy guard: the flag is set before the first await, so a second click during a
        // running submission returns here.
        if (_accountSubmitPending)
        {
            return;
        }

        var userName = AccountUserNameTextBox.Text.Trim();
        var email = AccountEmailTextBox.Text.Trim();
        var password = AccountPasswordBox.Password;
        var confirmPassword = AccountConfirmPasswordBox.Password;
        var verificationCode = AccountVerificationCodeTextBox.Text.Trim();
        var referralCode = _accountRegisterMode ? AccountReferralCodeTextBox.Text.Trim() : string.Empty;

        // Registration allows 3-64 characters; plain login allows up to 256 (user name or email);
        // reset mode skips the user-name check entirely.
        if (_accountRegisterMode && (userName.Length < 3 || userName.Length > 64))
        {
            SetAccountStatus("用户名长度需要为 3-64 个字符。");
            return;
        }
        if (!_accountRegisterMode && !_accountPasswordResetMode && (userName.Length < 3 || userName.Length > 256))
        {
            SetAccountStatus("用户名或邮箱长度需要为 3-256 个字符。");
            return;
        }
        // The email check is only a presence-of-'@' and length test. For example, "a@b" passes and
        // "ab" fails.
        if ((_accountRegisterMode || _accountPasswordResetMode) && (string.IsNullOrWhiteSpace(email) || email.Length > 256 || !email.Contains('@', StringComparison.Ordinal)))
        {
            SetAccountStatus("请输入有效的邮箱地址。");
            return;
        }
        // _accountVerificationCodeSent must be true, so a code typed before the send-code step was
        // used is rejected.
        if ((_accountRegisterMode || _accountPasswordResetMode) && (!_accountVerificationCodeSent || string.IsNullOrWhiteSpace(verificationCode)))
        {
            SetAccountStatus("请先点击“发送验证码”，再输入验证码。");
            return;
        }
        if (!IsPasswordValid(password))
        {
            SetAccountStatus("密码长度需要为 8-128 位，且必须包含字母和数字。");
            return;
        }
        if ((_accountRegisterMode || _accountPasswordResetMode) && !string.IsNullOrWhiteSpace(verificationCode) && !string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            SetAccountStatus("两次输入的密码不一致。");
            return;
        }

        // Set only after validation passes, so a rejected form leaves both buttons enabled.
        _accountSubmitPending = true;
        AccountSubmitButton.IsEnabled = false;
        AccountForgotPasswordButton.IsEnabled = false;
        SetAccountStatus(_accountPasswordResetMode ? "正在重置密码..." : _accountRegisterMode ? "正在注册并登录..." : "正在登录...");

        await RunLicenseOperationAsync(_accountPasswordResetMode ? "正在重置密码..." : _accountRegisterMode ? "正在注册并登录..." : "正在登录...", async cancellationToken =>
        {
            // Captured at the start of the operation so the registration branch, the referral step
            // and the tracked event name all use the mode as it was when the operation began. This
            // holds even though SetAccountMode(false) runs on the UI later in this lambda.
            var isRegistration = _accountRegisterMode;
            if (_accountPasswordResetMode)
            {
                // Reset path: after the server confirms, local authentication is cleared so no old
                // session survives. The form then returns to login mode with empty fields, and the
                // method returns without logging in.
                await _licenseClient.ConfirmPasswordResetAsync(email, verificationCode, password, cancellationToken);
                _licenseClient.ClearLocalAuthentication();
                RunOnUi(() =>
                {
                    AccountEmailTextBox.Text = string.Empty;
                    AccountPasswordBox.Password = string.Empty;
                    AccountConfirmPasswordBox.Password = string.Empty;
                    AccountVerificationCodeTextBox.Text = string.Empty;
                    SetAccountMode(false);
                });
                SetAccountStatus("密码已重置，请使用新密码登录。");
                return;
            }

            if (isRegistration)
            {
                // Registration is confirmed with the emailed code before LoginAsync, and the
                // referral code is bound only after login succeeds. A non-registration submission
                // skips both and leaves referralBindingMessage null.
                await _licenseClient.ConfirmRegistrationAsync(email, verificationCode, cancellationToken);
            }
            await _licenseClient.LoginAsync(userName, password, cancellationToken);
            var referralBindingMessage = isRegistration
                ? await TryBindReferralAsync(referralCode, cancellationToken)
                : null;
            // The licence is refreshed first because promotion syncing takes the refreshed licence
            // as input; the plan list is reloaded last.
            var license = await RefreshLicenseAsync(cancellationToken);
            await SyncAssignedPromotionMessagesAsync(license, cancellationToken);
            await RefreshPaymentProductsAsync(cancellationToken);
            // Secrets are cleared, but the user name stays in its box. The UI then switches to
            // playback and resumes any playback that was waiting on login.
            RunOnUi(() =>
            {
                AccountPasswordBox.Password = string.Empty;
                AccountConfirmPasswordBox.Password = string.Empty;
                AccountVerificationCodeTextBox.Text = string.Empty;
                SetAccountMode(false);
                ApplyAccountPageState();
                ApplyLoginGateState();
                NavigateToPage("Playback");
                FocusPlaybackAddress();
                ResumePendingPlaybackIfAny();
            });
            TrackEvent(isRegistration ? "registration_completed" : "login_completed", null);
            StartAnnouncementLoad();
            // A non-null referral result replaces the generic success message. When
            // TryBindReferralAsync returns null, the default login text is shown on both the
            // account and main status.
            var completionMessage = referralBindingMessage ?? "登录成功。";
            SetAccountStatus(completionMessage);
            SetStatus(completionMessage);
        }, false, error => SetAccountStatus(error));

        // Runs once RunLicenseOperationAsync returns, re-arming the guard and the buttons for the
        // next submission.
        _accountSubmitPending = false;
        AccountSubmitButton.IsEnabled = true;
        AccountForgotPasswordButton.IsEnabled = true;
    }

    /// <summary>
    /// Closes the common-address window first, then starts logout without awaiting it, so this
    /// handler returns immediately.
    /// </summary>
    private void StartLogout()
    {
        CloseCommonAddressWindow();
        _ = RunLogoutAsync();
    }

    /// <summary>
    /// Re-queries the licence on demand. Authentication is ensured before the licence and plan list
    /// are refreshed, and announcements load afterwards; the task is started and not awaited.
    /// </summary>
    private void StartQueryLicense()
    {
        _ = RunLicenseOperationAsync("正在查询在线授权...", async cancellationToken =>
        {
            await _licenseClient.EnsureAuthenticatedAsync(cancellationToken);
            await RefreshLicenseAsync(cancellationToken);
            await RefreshPaymentProductsAsync(cancellationToken);
            StartAnnouncementLoad();
            SetStatus("授权信息已更新。");
        }, false, null);
    }

    /// <summary>
    /// Reloads the plan list. It first puts every plan control into a loading state, then fetches,
    /// then either renders the products or, if the fetch or render did not complete, shows a
    /// failure state.
    /// </summary>
    private async Task RefreshPaymentProductsAsync(CancellationToken cancellationToken)
    {
        RunOnUi(() =>
        {
            // The old list and selection are discarded up front, so a failed fetch never leaves
            // stale plans selectable.
            _paymentProducts = [];
            _selectedPaymentProduct = null;
            RecommendedPaymentProductPanel.Children.Clear();
            CalendarPaymentProductOptionsPanel.Children.Clear();
            // The loading TextBlocks are reused instances that are re-added after Clear;
            // RenderPaymentProductOptions later clears them out again.
            CalendarPaymentProductOptionsPanel.Children.Add(CalendarPaymentProductsLoadingText);
            CalendarPaymentProductsLoadingText.Visibility = Visibility.Visible;
            TimedPaymentProductOptionsPanel.Children.Clear();
            TimedPaymentProductOptionsPanel.Children.Add(TimedPaymentProductsLoadingText);
            TimedPaymentProductsLoadingText.Visibility = Visibility.Visible;
            CreatePaymentButton.IsEnabled = false;
            PaymentTimedHoursTextBox.Visibility = Visibility.Collapsed;
            PaymentSelectedProductText.Text = "请选择一个方案";
            PaymentSelectedProductDetailText.Text = "选中方案后，这里会显示授权内容。";
            PaymentTotalAmountText.Text = "¥ --";
            PaymentProductStatusText.Text = "正在加载套餐...";
        });

        var productsLoaded = false;
        try
        {
            var products = await _licenseClient.GetPaymentProductsAsync(cancellationToken);
            RunOnUi(() =>
            {
                _paymentProducts = products;
                RenderPaymentProductOptions();
                // Payment stays disabled when the server returns an empty array, and the status
                // then reports that nothing is available.
                CreatePaymentButton.IsEnabled = products.Length > 0;
                CalendarPaymentProductsLoadingText.Visibility = Visibility.Collapsed;
                TimedPaymentProductsLoadingText.Visibility = Visibility.Collapsed;
                PaymentProductStatusText.Text = products.Length == 0
                    ? "当前没有可购买的授权套餐。"
                    : "先选择适合使用习惯的模式，再确认权益与金额；支付成功后授权会自动同步。";
            });
            // Set only after the UI update has been queued, so the finally block below can tell
            // success from any exception, cancellation included.
            productsLoaded = true;
        }
        finally
        {
            // There is no catch, so the exception still propagates to the caller after this
            // failure UI is queued.
            if (!productsLoaded)
            {
                RunOnUi(() =>
                {
                    _selectedPaymentProduct = null;
                    RecommendedPaymentProductPanel.Children.Clear();
                    CalendarPaymentProductOptionsPanel.Children.Clear();
                    CalendarPaymentProductOptionsPanel.Children.Add(CalendarPaymentProductsLoadingText);
                    CalendarPaymentProductsLoadingText.Visibility = Visibility.Visible;
                    TimedPaymentProductOptionsPanel.Children.Clear();
                    TimedPaymentProductOptionsPanel.Children.Add(TimedPaymentProductsLoadingText);
                    TimedPaymentProductsLoadingText.Visibility = Visibility.Visible;
                    CreatePaymentButton.IsEnabled = false;
                    PaymentTimedHoursTextBox.Visibility = Visibility.Collapsed;
                    // The token is read to choose between a cancellation message and a generic
                    // failure message. Both variants keep payment disabled.
                    var cancelled = cancellationToken.IsCancellationRequested;
                    PaymentSelectedProductText.Text = "暂时无法加载方案";
                    PaymentSelectedProductDetailText.Text = "请检查网络连接后重试。";
                    PaymentTotalAmountText.Text = "¥ --";
                    PaymentProductStatusText.Text = cancelled
                        ? "套餐加载已取消，请重新查询授权。"
                        : "套餐加载失败，请稍后重试。";
                });
            }
        }
    }

    /// <summary>
    /// Rebuilds all three plan panels from _paymentProducts. Any product whose type is not Timed
    /// goes to the calendar panel.
    /// </summary>
    private void RenderPaymentProductOptions()
    {
        CalendarPaymentProductOptionsPanel.Children.Clear();
        TimedPaymentProductOptionsPanel.Children.Clear();
        RecommendedPaymentProductPanel.Children.Clear();
        foreach (var product in _paymentProducts)
        {
            var target = product.Type == PaymentProductType.Timed
                ? TimedPaymentProductOptionsPanel
                : CalendarPaymentProductOptionsPanel;
            target.Children.Add(CreatePaymentProductButton(product));
        }

        // The empty-state notes test for exactly Calendar or Timed, so each panel gets a note when
        // it holds no product of its own type.
        if (!_paymentProducts.Any(product => product.Type == PaymentProductType.Calendar))
        {
            CalendarPaymentProductOptionsPanel.Children.Add(CreatePaymentProductsEmptyText("暂时没有可购买的周期套餐。"));
        }

        if (!_paymentProducts.Any(product => product.Type == PaymentProductType.Timed))
        {
            TimedPaymentProductOptionsPanel.Children.Add(CreatePaymentProductsEmptyText("暂时没有可购买的计时套餐。"));
        }

        if (_paymentProducts.Length > 0)
        {
            RefreshRecommendedPaymentProduct();
        }

        // If a product is still recorded as selected at this point, it is selected again so the
        // freshly created buttons reflect it.
        if (_selectedPaymentProduct is { } selectedProduct)
        {
            SelectPaymentProduct(selectedProduct);
        }

        // Called after rendering and any reselection, so a pending purchase choice is applied to
        // the new buttons.
        ApplyPendingPurchaseSelection();
    }

    /// <summary>
    /// Uses a direct resource lookup and cast, unlike the TryGetApplicationResource fallbacks used
    /// in CreatePaymentProductButton.
    /// </summary>
    private static TextBlock CreatePaymentProductsEmptyText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Builds one plan option button laid out as a three-column grid: the name and detail take the
    /// remaining width, then the price column, then a hidden check badge. Every call in this code
    /// uses the default isRecommended = false.
    /// </summary>
    private Button CreatePaymentProductButton(PaymentProduct product, bool isRecommended = false)
    {
        var captionStyle = TryGetApplicationResource<Style>("BelvoDexCaptionTextStyle");
        // Falls back to the card button style, and then to the default button style when neither
        // resource exists.
        var planOptionButtonStyle = TryGetApplicationResource<Style>("BelvoDexPlanOptionButtonStyle")
            ?? TryGetApplicationResource<Style>("BelvoDexCardButtonStyle");

        var titleText = new TextBlock
        {
            Text = product.Name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = GetThemeBrush("BelvoDexTextPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap
        };

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        titleRow.Children.Add(titleText);
        if (isRecommended)
        {
            titleRow.Children.Add(CreatePlanBadge("推荐", "BelvoDexPremiumSubtleBrush", "BelvoDexPremiumBrush"));
        }

        var infoPanel = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                titleRow,
                new TextBlock
                {
                    Text = FormatPaymentProductDetail(product),
                    Style = captionStyle,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };

        var amountPanel = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = FormatPaymentAmount(product),
                    FontSize = 19,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = GetThemeBrush("BelvoDexAccentBrush"),
                    HorizontalAlignment = HorizontalAlignment.Right
                }
            }
        };

        // Savings are shown only when both amounts exist and the original is higher. For example,
        // an original of 30.00 and an amount of 24.00 give a struck-through "原价 ¥30.00" and a
        // badge for ¥6.00.
        if (product.OriginalAmount is { } originalAmount &&
            product.Amount is { } discountedAmount &&
            originalAmount > discountedAmount)
        {
            amountPanel.Children.Add(new TextBlock
            {
                Text = $"原价 ¥{originalAmount:0.00}",
                Style = captionStyle,
                TextDecorations = global::Windows.UI.Text.TextDecorations.Strikethrough,
                HorizontalAlignment = HorizontalAlignment.Right
            });
            amountPanel.Children.Add(CreatePlanBadge($"省 ¥{originalAmount - discountedAmount:0.00}", "BelvoDexSavingsSubtleBrush", "BelvoDexSavingsBrush", HorizontalAlignment.Right));
        }

        var unitPriceText = FormatPaymentUnitPrice(product);
        if (unitPriceText is not null)
        {
            amountPanel.Children.Add(new TextBlock
            {
                Text = unitPriceText,
                Style = captionStyle,
                HorizontalAlignment = HorizontalAlignment.Right
            });
        }

        // Starts collapsed and is marked with PlanCheckBadgeTag. That tag is the only way
        // FindPlanCheckBadge recognises it among the grid's children.
        var checkBadge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = GetThemeBrush("BelvoDexAccentBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Tag = PlanCheckBadgeTag,
            Child = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 11,
                Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 255, 255, 255))
            }
        };

        var content = new Grid
        {
            ColumnSpacing = 14,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        content.Children.Add(infoPanel);
        Grid.SetColumn(amountPanel, 1);
        content.Children.Add(amountPanel);
        Grid.SetColumn(checkBadge, 2);
        content.Children.Add(checkBadge);

        // The product is kept in Tag so the button itself identifies which plan it offers.
        var button = new Button
        {
            Content = content,
            Tag = product,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        if (planOptionButtonStyle is not null)
        {
            button.Style = planOptionButtonStyle;
        }

        // The accessible name combines the plan name and formatted amount, because the visual
        // content is a grid of several text blocks.
        AutomationProperties.SetName(button, $"{product.Name}，{FormatPaymentAmount(product)}");

        button.Click += PaymentProductButton_Click;
        button.Loaded += PlanOptionButton_Loaded;
        return button;
    }

    /// <summary>
    /// Creates a rounded pill label whose colours come from the two named theme brushes. It is used
    /// here for the recommendation tag and the savings amount.
    /// </summary>
    private Border CreatePlanBadge(string text, string backgroundKey, string foregroundKey, HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left)
    {
        return new Border
        {
            Background = GetThemeBrush(backgroundKey),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3),
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetThemeBrush(foregroundKey)
            }
        };
    }

    /// <summary>
    /// Returns null when there is no meaningful per-unit price: a missing or non-positive amount, a
    /// permanent calendar plan, or zero days or hours.
    /// </summary>
    private static string? FormatPaymentUnitPrice(PaymentProduct product)
    {
        if (product.Amount is not { } amount || amount <= 0)
        {
            return null;
        }

        if (product.Type == PaymentProductType.Calendar)
        {
            if (product.IsPermanent)
            {
                return null;
            }

            // For example, an amount of 30 over 30 days gives "≈ ¥1.00 / 天". A non-positive day
            // count yields no text rather than a division.
            var days = GetCalendarDurationDays(product);
            return days > 0 ? $"≈ ¥{amount / days:0.00} / 天" : null;
        }

        // Any non-calendar product is priced per hour. For example, 12 over 4 hours gives "≈ ¥3.00
        // / 小时"; null or zero hours yields null.
        return product.TimedHours is > 0
            ? $"≈ ¥{amount / product.TimedHours.Value:0.00} / 小时"
            : null;
    }

    /// <summary>
    /// Searches only the direct children of the button's Grid content and returns the first Border
    /// carrying the badge tag. It returns null for buttons whose content is not a Grid.
    /// </summary>
    private static Border? FindPlanCheckBadge(Button button)
    {
        if (button.Content is not Grid content)
        {
            return null;
        }

        foreach (UIElement child in content.Children)
        {
            if (child is Border border && border.Tag is string tag && tag == PlanCheckBadgeTag)
            {
                return border;
            }
        }

        return null;
    }

    private static void PlanOptionButton_Loaded(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button)
        {
            return;
        }

        // Unsubscribes on first load, so the entrance animation plays once per button even if it
        // is later reloaded into the tree.
        button.Loaded -= PlanOptionButton_Loaded;

        // The button starts 6 pixels lower and fully transparent. Neither animation sets From, so
        // each runs from these values to the resting position and full opacity over 220 ms.
        var transform = new TranslateTransform { Y = 6 };
        button.RenderTransform = transform;
        button.Opacity = 0;

        var storyboard = new Storyboard();
        var opacity = new DoubleAnimation
        {
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(220))
        };
        Storyboard.SetTarget(opacity, button);
        Storyboard.SetTargetProperty(opacity, "Opacity");

        var translateY = new DoubleAnimation
        {
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(220)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(translateY, transform);
        Storyboard.SetTargetProperty(translateY, "Y");

        storyboard.Children.Add(opacity);
        storyboard.Children.Add(translateY);
        storyboard.Begin();
    }
}
