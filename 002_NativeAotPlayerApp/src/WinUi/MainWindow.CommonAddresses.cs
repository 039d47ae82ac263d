/*
 * Keeps the signed-in account's common addresses in step between the local store and the license
 * server, caches them on the window, hosts one management window, and steps forward or back
 * through them to play one. A sync first uploads local entries whose URL the server lacks, then
 * refetches and overwrites the local store with the server's list, so the server's copy is what
 * gets kept. The cache fields (_commonAddressAccountName, _commonAddresses, _commonAddressIndex)
 * are written inside RunOnUi callbacks. The index follows whichever entry matches the current page
 * URL or address box. Playing an address stops any active session before StartOpen is called.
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
using System.Runtime.InteropServices;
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
using System.Threading;
using System.Threading.Tasks;
namespace NativeAotPlayer.App.WinUi;

partial class MainWindow
{
    /// <summary>
    /// Reuses an already open window rather than opening a second one. Otherwise it authenticates,
    /// fetches the account, syncs its list and opens the window, all inside
    /// RunLicenseOperationAsync, which supplies the cancellation token.
    /// </summary>
    private void StartCommonAddresses()
    {
        if (_commonAddressWindow is not null)
        {
            _commonAddressWindow.Activate();
            SetStatus("常用地址窗口已打开。");
            return;
        }

        RunLicenseOperationAsync("正在读取当前账号的常用地址...", async (CancellationToken cancellationToken) =>
        {
            await _licenseClient.EnsureAuthenticatedAsync(cancellationToken);
            ClientMe account = await _licenseClient.GetMeAsync(cancellationToken);
            IReadOnlyList<CommonAddress> addresses = await SyncCommonAddressesAsync(account.UserName, cancellationToken);
            OpenCommonAddressWindow(account.UserName, addresses);
            SetStatus("常用地址已打开。");
        });
    }

    /// <summary>
    /// Only -1 (previous) and 1 (next) are accepted. The navigation task is discarded, so this
    /// method returns before the sync or playback finishes.
    /// </summary>
    private void StartCommonAddressNavigation(int direction)
    {
        if (direction is not (-1 or 1))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        _ = NavigateCommonAddressAsync(direction);
    }

    /// <summary>
    /// With no signed-in user, the login page is shown and nothing is fetched.
    /// </summary>
    private async Task NavigateCommonAddressAsync(int direction)
    {
        if (_licenseClient.CurrentUser is null)
        {
            RunOnUi(ShowAccountLogin);
            return;
        }

        IReadOnlyList<CommonAddress>? addresses = null;
        string? accountName = null;
        await RunLicenseOperationAsync("正在读取常用地址...", async (CancellationToken cancellationToken) =>
        {
            await _licenseClient.EnsureAuthenticatedAsync(cancellationToken);
            ClientMe account = await _licenseClient.GetMeAsync(cancellationToken);
            accountName = account.UserName;
            addresses = await SyncCommonAddressesAsync(account.UserName, cancellationToken);
        });
        // Both locals are assigned only inside the operation, so they stay null unless the sync
        // completed; navigation then ends without changing anything.
        if (addresses is null || string.IsNullOrWhiteSpace(accountName))
        {
            return;
        }

        RunOnUi(() =>
        {
            SetCommonAddressCache(accountName, addresses);
            if (_commonAddresses.Count == 0)
            {
                SetStatus("当前账号还没有常用地址，请先添加一个。");
                return;
            }

            // The playback snapshot's page URL takes precedence over the text in the address box.
            int current = FindCommonAddressIndex(_latestPlaybackSnapshot.PageUrl ?? UrlTextBox.Text);
            if (current < 0)
            {
                // When the current URL is not in the list, next starts at the first entry and
                // previous at the last. With 3 entries, next gives (-1 + 1 + 3) % 3 = 0 and
                // previous gives (0 - 1 + 3) % 3 = 2.
                current = direction > 0 ? -1 : 0;
            }

            // Adding Count keeps the left operand non-negative before the modulo, so stepping back
            // from index 0 wraps to the last entry instead of producing -1.
            _commonAddressIndex = (current + direction + _commonAddresses.Count) % _commonAddresses.Count;
            CommonAddress selected = _commonAddresses[_commonAddressIndex];
            SetPlaybackAddress(selected.Url);
            StatusText.Text = "正在切换到常用地址：" + selected.Name;
            _ = PlayCommonAddressAsync();
        });
    }

    /// <summary>
    /// The window field is checked again on the UI thread because the sync awaited before this
    /// point. The save and delete callbacks are bound to this account and send each change to the
    /// server.
    /// </summary>
    private void OpenCommonAddressWindow(string accountName, IReadOnlyList<CommonAddress> addresses)
    {
        RunOnUi(() =>
        {
            if (_commonAddressWindow is not null)
            {
                _commonAddressWindow.Activate();
                return;
            }

            SetCommonAddressCache(accountName, addresses);
            _commonAddressWindow = new CommonAddressWindow(
                accountName,
                _commonAddressStore,
                addresses,
                _settings.Theme,
                UseCommonAddress,
                OnCommonAddressWindowClosed,
                (address, cancellationToken) => SaveCommonAddressToServerAsync(accountName, address, cancellationToken),
                (address, cancellationToken) => DeleteCommonAddressFromServerAsync(address, cancellationToken));
            _commonAddressWindow.Activate();
        });
    }

    /// <summary>
    /// A local entry counts as present on the server when any remote entry has the same URL
    /// ignoring case; no trimming is applied here. Each missing entry is upserted on its own, then
    /// the list is fetched again so the result carries server IDs. Example: local {A, B} and remote
    /// {A} upserts B, refetches {A, B} and stores that.
    /// </summary>
    private async Task<IReadOnlyList<CommonAddress>> SyncCommonAddressesAsync(
        string accountName,
        CancellationToken cancellationToken)
    {
        ServerCommonAddress[] remote = await _licenseClient.GetCommonAddressesAsync(cancellationToken);
        IReadOnlyList<CommonAddress> localAddresses = _commonAddressStore.Load(accountName);
        foreach (CommonAddress address in localAddresses)
        {
            if (!remote.Any(item => string.Equals(item.Url, address.Url, StringComparison.OrdinalIgnoreCase)))
            {
                await _licenseClient.UpsertCommonAddressAsync(CreateServerCommonAddressRequest(address), cancellationToken);
            }
        }

        remote = await _licenseClient.GetCommonAddressesAsync(cancellationToken);
        CommonAddress[] addresses = remote.Select(ToLocalCommonAddress).ToArray();
        _commonAddressStore.Replace(accountName, addresses);
        return addresses;
    }

    /// <summary>
    /// The server's returned record, not the caller's copy, is converted and stored, so the local
    /// entry takes the server's ID.
    /// </summary>
    private async Task<CommonAddress> SaveCommonAddressToServerAsync(
        string accountName,
        CommonAddress address,
        CancellationToken cancellationToken)
    {
        ServerCommonAddress saved = await _licenseClient.UpsertCommonAddressAsync(
            CreateServerCommonAddressRequest(address),
            cancellationToken);
        CommonAddress localAddress = ToLocalCommonAddress(saved);
        _commonAddressStore.Put(accountName, localAddress);
        return localAddress;
    }

    private Task DeleteCommonAddressFromServerAsync(CommonAddress address, CancellationToken cancellationToken)
    {
        // No delete request is sent for an ID that does not parse as a GUID; the returned task is
        // already complete.
        if (!Guid.TryParse(address.Id, out Guid id))
        {
            return Task.CompletedTask;
        }

        return _licenseClient.DeleteCommonAddressAsync(id, cancellationToken);
    }

    private static CommonAddressRequest CreateServerCommonAddressRequest(CommonAddress address)
    {
        // A local ID that is not a GUID is sent as a null ID.
        Guid? id = Guid.TryParse(address.Id, out Guid parsed) ? parsed : null;
        return new CommonAddressRequest(id, address.Name, address.Url, address.Platform, address.Remark);
    }

    private static CommonAddress ToLocalCommonAddress(ServerCommonAddress address)
    {
        // The "N" format writes the GUID as 32 hex digits without hyphens, a form Guid.TryParse
        // accepts when the entry is sent back.
        return new CommonAddress(
            address.Id.ToString("N"),
            address.Name,
            address.Url,
            address.Platform,
            address.Remark);
    }

    private static string FormatPlaybackAddress(string url, string title)
    {
        string normalizedUrl = url.Trim();
        string normalizedTitle = title.Trim();
        return string.IsNullOrWhiteSpace(normalizedTitle)
            ? normalizedUrl
            : normalizedUrl + " 【" + normalizedTitle + "】";
    }

    /// <summary>
    /// Passed to the management window as its select callback. With play false it only fills the
    /// address box.
    /// </summary>
    private void UseCommonAddress(string url, string title, bool play)
    {
        RunOnUi(() =>
        {
            SetCommonAddressIndex(url);
            SetPlaybackAddress(FormatPlaybackAddress(url, title));
            StatusText.Text = play ? "已选择常用地址，正在开始播放。" : "已回填常用地址，可点击“解析并播放”开始播放。";
            if (play)
            {
                _ = PlayCommonAddressAsync();
            }
        });
    }

    /// <summary>
    /// Any state other than Idle or Failed is stopped first, so StartOpen begins from a stopped
    /// coordinator.
    /// </summary>
    private async Task PlayCommonAddressAsync()
    {
        PlaybackState state = _coordinator.Snapshot.State;
        if (state is not PlaybackState.Idle and not PlaybackState.Failed)
        {
            await StopAsync();
        }

        StartOpen();
    }

    /// <summary>
    /// The cache keeps its own array copy. The index becomes -1 when the current URL is not in the
    /// list.
    /// </summary>
    private void SetCommonAddressCache(string accountName, IReadOnlyList<CommonAddress> addresses)
    {
        _commonAddressAccountName = accountName;
        _commonAddresses = addresses.ToArray();
        _commonAddressIndex = FindCommonAddressIndex(_latestPlaybackSnapshot.PageUrl ?? UrlTextBox.Text);
    }

    /// <summary>
    /// A URL that is not found leaves the previous index in place rather than clearing it.
    /// </summary>
    private void SetCommonAddressIndex(string url)
    {
        if (_commonAddresses.Count == 0)
        {
            return;
        }

        int index = FindCommonAddressIndex(url);
        if (index >= 0)
        {
            _commonAddressIndex = index;
        }
    }

    private string? GetCommonAddressName(string url)
    {
        int index = FindCommonAddressIndex(url);
        return index >= 0 ? _commonAddresses[index].Name : null;
    }

    private int FindCommonAddressIndex(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return -1;
        }

        string normalized = url.Trim().TrimEnd('/');
        for (int index = 0; index < _commonAddresses.Count; index++)
        {
            if (string.Equals(_commonAddresses[index].Url.Trim().TrimEnd('/'), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// The field is cleared only when the closing window is the tracked one, so a close from an
    /// older window does not drop a newer one.
    /// </summary>
    private void OnCommonAddressWindowClosed(CommonAddressWindow window)
    {
        if (ReferenceEquals(_commonAddressWindow, window))
        {
            _commonAddressWindow = null;
        }
    }

    /// <summary>
    /// The field is cleared before Dispose, so a close callback raised during disposal finds no
    /// match and changes nothing.
    /// </summary>
    private void CloseCommonAddressWindow()
    {
        CommonAddressWindow? window = _commonAddressWindow;
        _commonAddressWindow = null;
        window?.Dispose();
    }

    private void NavigateToPage(string page)
    {
        // The address window is closed before every page switch.
        CloseCommonAddressWindow();
        _currentPage = page;
        // A page opened from code is shown and loaded as choosing it in 播放辅助 does.
        ShowTab("Playback");
        ModernPlayerShell.NavigateTo(GetModernPage(page));
        ReloadPageData(GetModernPage(page));
    }
}
