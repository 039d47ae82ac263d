/*
 * Loads and shows the public announcement, saves common addresses, reports status and errors,
 * paints the license and device status, and releases the window's resources. Announcement text and
 * each image are fetched on background tasks and handed to the UI thread through shared fields and
 * a queue. A generation counter marks which load is current, so late results from an older load
 * are dropped. Background work reaches controls through RunOnUi. Error dialogs are queued behind a
 * semaphore. After DisposeAsync sets _disposed, RunOnUi and the error dialogs do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NativeAotPlayer.App.WinUi;
using WinRT;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow
{
    /// <summary>
    /// Downloads one image into memory and enforces MaxAnnouncementImageBytes twice. First it
    /// checks the declared Content-Length, which is skipped when the header is absent because a
    /// null length never compares greater. Then it checks the running total while streaming, so a
    /// server that omits or understates the length still cannot go past the cap.
    /// </summary>
    private async Task<byte[]> DownloadAnnouncementImageAsync(Uri uri, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is not buffered before
        // the size checks run.
        using var response = await _announcementHttpClient.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaxAnnouncementImageBytes)
        {
            throw new InvalidDataException("公告图片超过大小限制。");
        }

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var bytesRead = await input.ReadAsync(buffer, cancellationToken);
            if (bytesRead == 0)
            {
                break;
            }

            // The check runs before the write, so the buffer never holds more than the cap. For
            // example, with 100 bytes of room left and a 200-byte read, it throws and writes
            // nothing.
            if (output.Length + bytesRead > MaxAnnouncementImageBytes)
            {
                throw new InvalidDataException("公告图片超过大小限制。");
            }

            await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Runs on the UI thread and drains every queued download result. A result is dropped if it
    /// belongs to an older generation, or if its index no longer fits the list because
    /// ClearAnnouncementImages emptied it.
    /// </summary>
    private void ApplyPendingAnnouncementImages()
    {
        while (_pendingAnnouncementImages.TryDequeue(out var result))
        {
            if (result.Generation != _announcementGeneration ||
                result.Index < 0 ||
                result.Index >= _announcementImages.Count)
            {
                continue;
            }

            var item = _announcementImages[result.Index];
            if (result.Data is null)
            {
                // A failed or skipped download keeps the Image collapsed and swaps the "loading"
                // placeholder for the alt text or the default message.
                item.Fallback.Text = result.FallbackText ?? item.FallbackText;
                item.Image.Visibility = Visibility.Collapsed;
                item.Fallback.Visibility = Visibility.Visible;
            }
            else
            {
                // Decoding and showing the bytes is left to SetAnnouncementImageAsync without
                // awaiting it, so the loop keeps draining.
                _ = SetAnnouncementImageAsync(result.Data, item);
            }
        }
    }

    /// <summary>
    /// Draining the queue as well as the list keeps results already queued for the old controls
    /// from being applied against the new list.
    /// </summary>
    private void ClearAnnouncementImages()
    {
        _announcementImages.Clear();
        AnnouncementImagesPanel.Children.Clear();
        while (_pendingAnnouncementImages.TryDequeue(out _))
        {
        }
    }

    /// <summary>
    /// Reads the public announcement in the background and shows its text and images. A newer load
    /// makes an older one stale through _announcementGeneration; each image is downloaded on its own
    /// and reaches the UI through _pendingAnnouncementImages.
    /// </summary>
    private void StartAnnouncementLoad()
    {
        var generation = Interlocked.Increment(ref _announcementGeneration);
        _ = Task.Run(async () =>
        {
            ClientAnnouncement? announcement = null;
            string? error = null;
            try
            {
                var published = await _licenseClient.GetAnnouncementAsync(_lifetimeCts.Token);
                // An unpublished announcement counts as none, and the UI then shows its empty
                // state.
                announcement = published.IsPublished ? published.ClientContent : null;
            }
            catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or System.Text.Json.JsonException)
            {
                _logger.Error("读取公告失败。", exception);
                error = "公告暂时无法加载。";
            }

            lock (_announcementSync)
            {
                // An older load that finishes late must not replace a newer result.
                if (generation != Volatile.Read(ref _announcementGeneration))
                {
                    return;
                }

                _pendingAnnouncement = announcement;
                _pendingAnnouncementError = error;
            }

            // The generation goes with the call so the UI thread can check again whether this load
            // is still the newest.
            RunOnUi(() => ShowPendingAnnouncement(generation));
        });
    }

    /// <summary>
    /// Copies the pending result under the same lock that the loader writes it with. It then checks
    /// the generation on the UI thread, because another load may have started between the enqueue
    /// and now.
    /// </summary>
    private void ShowPendingAnnouncement(int generation)
    {
        ClientAnnouncement? announcement;
        string? error;
        lock (_announcementSync)
        {
            announcement = _pendingAnnouncement;
            error = _pendingAnnouncementError;
        }

        if (generation != _announcementGeneration)
        {
            return;
        }

        ClearAnnouncementImages();
        // Text precedence: the announcement text, else the error message, else empty. The same
        // string feeds both the static text and the marquee.
        AnnouncementText.Text = AnnouncementMarqueeText.Text = announcement?.Text ?? error ?? string.Empty;
        // When an error occurs the card stays collapsed and the empty-state text is shown, even
        // though the error string was written to the text fields.
        AnnouncementCard.Visibility = announcement is null ? Visibility.Collapsed : Visibility.Visible;
        AnnouncementEmptyText.Visibility = announcement is null ? Visibility.Visible : Visibility.Collapsed;
        foreach (var image in announcement?.Images ?? [])
        {
            var item = new AnnouncementImageItem
            {
                Image = new Image { MaxHeight = MaxAnnouncementImageHeight, Visibility = Visibility.Collapsed },
                Fallback = new TextBlock { Text = "正在加载公告图片...", TextWrapping = TextWrapping.Wrap },
                FallbackText = string.IsNullOrWhiteSpace(image.Alt) ? "公告图片暂时无法显示。" : image.Alt
            };
            // The index is taken before Add, so it equals the item's position in
            // _announcementImages. ApplyPendingAnnouncementImages relies on that position.
            var index = _announcementImages.Count;
            _announcementImages.Add(item);
            AnnouncementImagesPanel.Children.Add(item.Image);
            AnnouncementImagesPanel.Children.Add(item.Fallback);
            // One background task per image, so a slow image does not hold up the others. Each
            // task reports back through the queue rather than touching controls.
            _ = Task.Run(async () =>
            {
                byte[]? data = null;
                try
                {
                    // Only https images are fetched; DownloadAnnouncementImageAsync caps the size.
                    if (Uri.TryCreate(image.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                    {
                        data = await DownloadAnnouncementImageAsync(uri, _lifetimeCts.Token);
                    }
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException or OperationCanceledException)
                {
                    _logger.Error("公告图片下载失败。", exception);
                }

                // A null Data shows the fallback text in ApplyPendingAnnouncementImages.
                _pendingAnnouncementImages.Enqueue(new PendingAnnouncementImage(generation, index, data!, item.FallbackText));
                RunOnUi(ApplyPendingAnnouncementImages);
            });
        }
    }

    /// <summary>
    /// Signs in if needed, then reads the current user, because the store keys entries by user
    /// name. Each expected failure type is logged and turned into a status message with its own
    /// P-ADDRESS code, and exception types outside this list propagate to the caller.
    /// CancellationToken.None means closing the window does not cancel these calls.
    /// </summary>
    private async Task SaveCommonAddressAsync(string url, string pageTitle)
    {
        var name = CommonAddressNameFormatter.Format(pageTitle);
        try
        {
            await _licenseClient.EnsureAuthenticatedAsync(CancellationToken.None);
            var user = await _licenseClient.GetMeAsync(CancellationToken.None);
            _commonAddressStore.Add(user.UserName, name, url);
            SetStatus($"已同时保存到常用地址（名称：{name}）。");
        }
        catch (OperationCanceledException exception)
        {
            _logger.Error("同时保存常用地址时登录操作被取消。", exception);
            SetStatus("常用地址未保存：登录操作已取消。");
        }
        catch (LicenseClientException exception)
        {
            var info = PlaybackErrorCatalog.FromException(exception);
            _logger.Error("同时保存常用地址时授权请求失败。", exception);
            SetStatus($"常用地址未保存：{ClientErrorPresenter.Format(info, exception)}");
        }
        catch (HttpRequestException exception)
        {
            _logger.Error("同时保存常用地址时连接授权服务器失败。", exception);
            SetStatus(ClientErrorPresenter.Format(
                "常用地址未保存：无法连接授权服务器。",
                "P-ADDRESS-001",
                exception));
        }
        catch (System.Text.Json.JsonException exception)
        {
            _logger.Error("同时保存常用地址时账号响应无效。", exception);
            SetStatus(ClientErrorPresenter.Format(
                "常用地址未保存：账号信息响应无效。",
                "P-ADDRESS-002",
                exception));
        }
        catch (ArgumentException exception)
        {
            _logger.Error("同时保存常用地址时 URL 无效。", exception);
            SetStatus(ClientErrorPresenter.Format(
                "常用地址未保存：请输入有效的直播页地址。",
                "P-ADDRESS-003",
                exception));
        }
        catch (InvalidOperationException exception)
        {
            _logger.Error("同时保存常用地址时达到限制或配置无效。", exception);
            SetStatus(ClientErrorPresenter.Format(
                "常用地址未保存：请稍后重试。",
                "P-ADDRESS-004",
                exception));
        }
        catch (IOException exception)
        {
            _logger.Error("同时保存常用地址时文件操作失败。", exception);
            SetStatus(ClientErrorPresenter.Format(
                "常用地址未保存：请检查磁盘空间后重试。",
                "P-ADDRESS-005",
                exception));
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("同时保存常用地址时没有文件权限。", exception);
            SetStatus(ClientErrorPresenter.Format(
                "常用地址未保存：没有权限保存本地数据。",
                "P-ADDRESS-006",
                exception));
        }
    }

    /// <summary>
    /// The status text is always updated through RunOnUi. A message that already carries the
    /// error-code marker also opens the error dialog.
    /// </summary>
    private void SetStatus(string value)
    {
        RunOnUi(() => StatusText.Text = value);
        if (value.Contains("错误码：", StringComparison.Ordinal))
        {
            _ = ShowErrorDialogAsync(value);
        }
    }

    /// <summary>
    /// Makes sure an error dialog appears exactly once. Marked messages already got one from
    /// SetStatus, so this adds a dialog only for messages without the marker.
    /// </summary>
    private void SetErrorStatus(string value)
    {
        SetStatus(value);
        if (!value.Contains("错误码：", StringComparison.Ordinal))
        {
            _ = ShowErrorDialogAsync(value);
        }
    }

    /// <summary>
    /// The semaphore makes dialogs appear one after another instead of overlapping. _disposed is
    /// checked again after the wait, because disposal may have happened while this call was queued.
    /// </summary>
    private async Task ShowErrorDialogAsync(string message)
    {
        if (_disposed)
        {
            return;
        }

        await _errorDialogLock.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }

            if (_dispatcherQueue.HasThreadAccess)
            {
                await ShowErrorAsync(message);
                return;
            }

            // RunContinuationsAsynchronously keeps the code after the await below from running
            // inline inside TrySetResult on the UI thread. The finally block completes the task
            // even if the dialog throws, so the semaphore is always released.
            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_dispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        await ShowErrorAsync(message);
                    }
                    finally
                    {
                        completion.TrySetResult();
                    }
                }))
            {
                // If the enqueue fails, the method returns and the finally block still releases
                // the lock, so later dialogs are not blocked.
                _logger.Error("无法将错误弹窗投递到 WinUI UI 线程。", null);
                return;
            }

            await completion.Task;
        }
        finally
        {
            _errorDialogLock.Release();
        }
    }

    private async Task ShowErrorAsync(string message)
    {
        if (RootGrid.XamlRoot is null)
        {
            _logger.Error($"错误弹窗暂时无法显示：{message}");
            return;
        }

        _logger.Error($"UI 错误提示：{message}");

        // Recovery buttons are offered only when playback is in the Failed state and an address is
        // present. Otherwise the primary button copies the message.
        var canRefreshAddress = _latestPlaybackSnapshot.State == PlaybackState.Failed
            && !string.IsNullOrWhiteSpace(UrlTextBox.Text);
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "AudioX 提示",
            Content = new ScrollViewer
            {
                MaxHeight = 260,
                Content = new TextBlock
                {
                    Text = message,
                    Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"],
                    TextWrapping = TextWrapping.Wrap
                }
            },
            PrimaryButtonText = canRefreshAddress ? "重新解析" : "复制错误信息",
            SecondaryButtonText = canRefreshAddress ? "更换链接" : null,
            CloseButtonText = "知道了",
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowAsync();
        if (canRefreshAddress && result == ContentDialogResult.Primary)
        {
            SetStatus("正在重新解析当前直播地址...");
            StartOpen();
        }
        else if (canRefreshAddress && result == ContentDialogResult.Secondary)
        {
            // Clears the address and moves focus there so the user can paste a replacement link.
            SetPlaybackAddress(string.Empty);
            FocusPlaybackAddress();
            SetStatus("已清空失效地址，请粘贴新的直播链接。");
        }
        else if (!canRefreshAddress && result == ContentDialogResult.Primary)
        {
            CopyErrorMessageToClipboard(message);
        }
    }

    private void CopyErrorMessageToClipboard(string message)
    {
        try
        {
            var package = new DataPackage
            {
                RequestedOperation = DataPackageOperation.Copy
            };
            // The last captured exception chain is appended only to messages carrying the
            // P-PLAYER-999 code. Other codes copy just the message.
            var diagnostic = message.Contains("错误码：P-PLAYER-999", StringComparison.Ordinal) ? _lastErrorDiagnostic : null;
            package.SetText(string.IsNullOrWhiteSpace(diagnostic)
                ? message
                : message + Environment.NewLine + diagnostic);
            Clipboard.SetContent(package);
            // Flush keeps the copied text available on the clipboard after the app exits.
            Clipboard.Flush();
            SetStatus("错误信息已复制到剪贴板。");
        }
        catch (COMException exception)
        {
            _logger.Error("复制错误信息到剪贴板失败。", exception);
            SetStatus("错误信息复制失败，请手动复制弹窗内容。");
        }
    }

    /// <summary>
    /// Records every exception in the InnerException chain, outermost first, as the full type name
    /// and HResult in 8 uppercase hex digits. A negative HResult such as -2147467259 prints as
    /// 0x80004005. The result replaces any earlier diagnostic.
    /// </summary>
    private void CaptureErrorDiagnostic(Exception exception)
    {
        var chain = new List<string>();
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            chain.Add($"{current.GetType().FullName} (0x{current.HResult:X8})");
        }

        _lastErrorDiagnostic = "诊断：" + string.Join(" -> ", chain);
    }

    /// <summary>
    /// The badge is shown only for the valid label. The label also picks the text colour: success
    /// for valid, danger for expired or revoked, and accent for anything else. When no shell line
    /// is given, the shell gets "label · expiry".
    /// </summary>
    private void SetLicenseStatus(
        string compactLabel,
        string details,
        string tooltip,
        string compactExpiry,
        AuthorizationStatusTier tier = AuthorizationStatusTier.None,
        bool expiringSoon = false,
        string? shellStatusLine = null) =>
        RunOnUi(() =>
        {
            LicenseStatusText.Text = compactLabel;
            LicenseStatusExpiryText.Text = compactExpiry;
        LicenseStatusDetailText.Text = details;
            ModernPlayerShell.SetAuthorizationStatus(
                _licenseClient.CurrentUser?.UserName ?? "未登录",
                shellStatusLine ?? $"{compactLabel} · {compactExpiry}",
                tier,
                expiringSoon);
        LicenseStatusBadge.Visibility = compactLabel == "授权有效" ? Visibility.Visible : Visibility.Collapsed;
            ApplyHeaderStatusVisibility();
        ThemeComboBox.Visibility = Visibility.Visible;
        var colorKey = compactLabel switch
        {
            "授权有效" => "BelvoDexSuccessBrush",
            "授权已过期" or "授权已撤销" => "BelvoDexDangerBrush",
            _ => "BelvoDexAccentBrush"
        };
            // The badge background and border are set to transparent brushes, so the status is
            // shown through the text colour alone.
            LicenseStatusBadge.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            LicenseStatusBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            LicenseStatusText.Foreground = GetThemeBrush(colorKey);
        ToolTipService.SetToolTip(LicenseStatusBadge, tooltip);
        });

    /// <summary>
    /// Binding details count as known only when the summary flag is set and a license exists.
    /// Missing device counts become 0.
    /// </summary>
    private void ApplyDeviceBindingStatus(LicenseSummary? license)
    {
        var state = PlayerUiPolicy.GetDeviceBindingUiState(
            _licenseSummaryKnown && license is not null,
            license?.Status,
            license?.BoundDevices ?? 0,
            license?.MaxDevices ?? 0);
        DeviceStatusText.Text = state.Label;
        DeviceStatusSummaryText.Text = state.Summary;
        // Each tone maps to a subtle background brush and a strong text brush. An unrecognised
        // tone falls back to neutral surface and secondary-text brushes.
        var (backgroundKey, textKey) = state.Tone switch
        {
            "Success" => ("BelvoDexSuccessSubtleBrush", "BelvoDexSuccessBrush"),
            "Warning" => ("BelvoDexWarningSubtleBrush", "BelvoDexWarningBrush"),
            "Danger" => ("BelvoDexDangerSubtleBrush", "BelvoDexDangerBrush"),
            _ => ("BelvoDexSurfaceSubtleBrush", "BelvoDexTextSecondaryBrush")
        };
        DeviceStatusButton.Background = GetThemeBrush(backgroundKey);
        DeviceStatusText.Foreground = GetThemeBrush(textKey);
    }

    /// <summary>
    /// The device button appears only for a signed-in user and stays hidden on the Playback page.
    /// </summary>
    private void ApplyHeaderStatusVisibility() =>
        DeviceStatusButton.Visibility = _licenseClient.CurrentUser is not null && _currentPage != "Playback"
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Every theme other than Dark uses the Light dictionary.
    /// </summary>
    private string CurrentThemeDictionaryKey => RootGrid.ActualTheme != ElementTheme.Dark
        ? "Light"
        : "Dark";

    /// <summary>
    /// Looks only in theme dictionaries. It searches the top-level ThemeDictionaries first, then
    /// each merged dictionary's ThemeDictionaries in order, one level deep. The first entry of type
    /// T wins.
    /// </summary>
    private bool TryGetThemedResource<T>(
        ResourceDictionary resources,
        string key,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? value)
        where T : class
    {
        var themeKey = CurrentThemeDictionaryKey;
        if (resources.ThemeDictionaries.TryGetValue(themeKey, out var theme) &&
            theme is ResourceDictionary themeResources &&
            themeResources.TryGetValue(key, out var themedValue) &&
            themedValue is T themedResource)
        {
            value = themedResource;
            return true;
        }

        foreach (var dictionary in resources.MergedDictionaries)
        {
            if (!dictionary.ThemeDictionaries.TryGetValue(themeKey, out var mergedTheme) ||
                mergedTheme is not ResourceDictionary mergedResources ||
                !mergedResources.TryGetValue(key, out var mergedValue) ||
                mergedValue is not T mergedResource)
            {
                continue;
            }

            value = mergedResource;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Prefers the brush for the current theme, then a plain resource under the same key. Otherwise
    /// it returns a transparent brush, so a missing key leaves the element invisible instead of
    /// throwing.
    /// </summary>
    private Brush GetThemeBrush(string key)
    {
        if (Application.Current?.Resources is { } resources)
        {
            if (TryGetThemedResource<Brush>(resources, key, out var scopedValue))
            {
                return scopedValue;
            }

            if (resources.TryGetValue(key, out var value) && value is Brush brush)
            {
                return brush;
            }
        }

        return new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
    }

    private void SetFreeTrialButtonVisible(bool visible) =>
        RunOnUi(() => ClaimFreeTrialButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>
    /// Runs inline when already on the UI thread. Otherwise it enqueues the action. After disposal
    /// the action is dropped, and if the enqueue fails it is logged and lost.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (_disposed)
        {
            return;
        }

        if (_dispatcherQueue.HasThreadAccess)
        {
            action();
            return;
        }

        if (!_dispatcherQueue.TryEnqueue(() => action()))
        {
            _logger.Error("无法将客户端状态投递到 WinUI UI 线程。", null);
        }
    }

    /// <summary>
    /// Setting _disposed first makes RunOnUi and the error dialogs stop at once, and makes repeated
    /// calls return early. Event handlers and timer ticks are detached so they can no longer call
    /// into this window.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _coordinator.StateChanged -= OnStateChanged;
        _licenseClient.PlaybackSessionCreated -= OnPlaybackSessionCreated;
        if (_modernPlaybackStatusControl is not null)
        {
            await _modernPlaybackStatusControl.DisposeAsync();
            _modernPlaybackStatusControl = null;
        }
        if (_timedBalanceTimer is not null)
        {
            _timedBalanceTimer.Stop();
            _timedBalanceTimer.Tick -= OnTimedBalanceTimerTick;
            _timedBalanceTimer = null;
        }

        if (_verificationCodeTimer is not null)
        {
            _verificationCodeTimer.Stop();
            _verificationCodeTimer.Tick -= OnVerificationCodeTimerTick;
            _verificationCodeTimer = null;
        }

        CloseCommonAddressWindow();
        // Cancelling before the disposals lets background announcement tasks see shutdown through
        // the token. Their cancellation filter then exits quietly. The token source itself is
        // disposed last.
        _lifetimeCts.Cancel();
        _announcementHttpClient.Dispose();
        _licenseOperationLock.Dispose();
        _lifetimeCts.Dispose();
        await ValueTask.CompletedTask;
    }
}
