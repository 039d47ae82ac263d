/*
 * Lets the user manage one account's saved live-page addresses in a separate window, and hands a
 * chosen address back to the caller to load or play. The constructor copies the initial records
 * into an in-memory list. Button handlers then edit that list, the local store and, when server
 * callbacks are supplied, the server, and rebuild a search-filtered list view after every change.
 * The editor works on whichever record id is currently selected. Closing by any route reports back
 * to the owner once through the closed callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace NativeAotPlayer.App.WinUi;

/// <summary>
/// 按我的账号管理常用直播地址的独立窗口。
/// 常用地址只保存直播页地址，不保存流地址或解密 key。
/// </summary>
internal partial class CommonAddressWindow : Window, IDisposable
{
    private readonly CommonAddressStore _store;
    private readonly string _accountName;
    /// <summary>
    /// Receives the URL, the name and whether playback should start; UseAddress calls it and then
    /// closes the window.
    /// </summary>
    private readonly Action<string, string, bool> _useAddress;
    /// <summary>
    /// Optional server sync. When set, the record it returns is the one kept locally and in the
    /// list.
    /// </summary>
    private readonly Func<CommonAddress, CancellationToken, Task<CommonAddress>>? _saveAddressToServer;
    private readonly Func<CommonAddress, CancellationToken, Task>? _deleteAddressFromServer;
    /// <summary>
    /// Tells the owner this window is gone; OnClosed and Dispose guarantee it runs at most once.
    /// </summary>
    private readonly Action<CommonAddressWindow> _closed;
    /// <summary>
    /// Unfiltered working copy of the records; indexes passed to RefreshList refer to this list,
    /// not to the filtered view.
    /// </summary>
    private readonly List<CommonAddress> _addresses;
    /// <summary>
    /// Id of the record loaded in the editor; null means the next save creates a new record.
    /// </summary>
    private string? _selectedAddressId;
    /// <summary>
    /// Set by whichever of OnClosed or Dispose runs first, so the other becomes a no-op and
    /// Activate stops reopening the window.
    /// </summary>
    private bool _disposed;

    internal CommonAddressWindow(
        string accountName,
        CommonAddressStore store,
        IReadOnlyList<CommonAddress> addresses,
        ThemePreference themePreference,
        Action<string, string, bool> useAddress,
        Action<CommonAddressWindow> closed,
        Func<CommonAddress, CancellationToken, Task<CommonAddress>>? saveAddressToServer = null,
        Func<CommonAddress, CancellationToken, Task>? deleteAddressFromServer = null)
    {
        InitializeComponent();
        ApplyTheme(themePreference);
        Title = $"常用地址 - {accountName}";
        // The window is sized through its AppWindow, reached from the native handle, giving a 900
        // by 600 starting size.
        var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
        appWindow.Resize(new Windows.Graphics.SizeInt32(900, 600));
        _accountName = accountName;
        _store = store;
        _addresses = addresses.ToList();
        _useAddress = useAddress;
        _closed = closed;
        _saveAddressToServer = saveAddressToServer;
        _deleteAddressFromServer = deleteAddressFromServer;
        Closed += OnClosed;
        RefreshList();
    }

    internal void ApplyTheme(ThemePreference preference)
    {
        RootGrid.RequestedTheme = preference switch
        {
            ThemePreference.Light => ElementTheme.Light,
            ThemePreference.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
    }

    /// <summary>
    /// Hides Window.Activate rather than overriding it, so the disposed guard only applies when
    /// called through a CommonAddressWindow reference.
    /// </summary>
    internal new void Activate()
    {
        if (!_disposed)
        {
            base.Activate();
        }
    }

    private void AddressListView_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        SelectAddress(AddressListView.SelectedIndex);
    }

    private void NewButton_Click(object sender, RoutedEventArgs args)
    {
        BeginNew();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs args)
    {
        _ = SaveAddressAsync();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs args)
    {
        _ = DeleteAddressAsync();
    }

    private void UseButton_Click(object sender, RoutedEventArgs args)
    {
        UseAddress(play: true);
    }

    private void UseOnlyButton_Click(object sender, RoutedEventArgs args)
    {
        UseAddress(play: false);
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs args)
    {
        RefreshList();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs args)
    {
        Close();
    }

    /// <summary>
    /// selectedIndex indexes the full list and is translated by id into a position in the filtered
    /// view. If search hides that record, FindIndex yields -1 and the view shows no selection.
    /// </summary>
    private void RefreshList(int selectedIndex = -1)
    {
        // Clearing the items can raise SelectionChanged with index -1; SelectAddress ignores
        // negative indexes, so the editor keeps its current record.
        AddressListView.Items.Clear();
        var query = SearchTextBox.Text.Trim();
        var filtered = _addresses
            .Where(address => string.IsNullOrWhiteSpace(query)
                || address.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || address.Url.Contains(query, StringComparison.OrdinalIgnoreCase)
                || address.Platform.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (address.Remark?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .ToArray();
        for (var i = 0; i < filtered.Length; i++)
        {
            var address = filtered[i];
            // Numbers are positions in the filtered view, so they change as the search text
            // changes.
            AddressListView.Items.Add($"{i + 1}. {address.Name} · {address.Platform}");
        }
        if (selectedIndex >= 0 && selectedIndex < _addresses.Count)
        {
            var selectedId = _addresses[selectedIndex].Id;
            var filteredIndex = filtered.ToList().FindIndex(address => string.Equals(address.Id, selectedId, StringComparison.Ordinal));
            // Setting the index raises SelectionChanged when it changes, which reloads the editor
            // through SelectAddress.
            AddressListView.SelectedIndex = filteredIndex;
        }
    }

    /// <summary>
    /// index is a position in the list view, so the same search filter as RefreshList is reapplied
    /// to map it back to a record. ElementAtOrDefault returns null past the end of the filtered
    /// sequence.
    /// </summary>
    private void SelectAddress(int index)
    {
        if (index < 0 || index >= _addresses.Count)
        {
            return;
        }
        var query = SearchTextBox.Text.Trim();
        var address = _addresses
            .Where(item => string.IsNullOrWhiteSpace(query)
                || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Url.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Platform.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (item.Remark?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .ElementAtOrDefault(index);
        if (address is null)
        {
            return;
        }
        _selectedAddressId = address.Id;
        NameTextBox.Text = address.Name;
        UrlTextBox.Text = address.Url;
        SetStatus("已选择地址，可编辑后保存。");
    }

    private void BeginNew()
    {
        _selectedAddressId = null;
        AddressListView.SelectedIndex = -1;
        NameTextBox.Text = string.Empty;
        UrlTextBox.Text = string.Empty;
        SetStatus("请输入名称和直播页 URL，然后点击“保存”。");
    }

    /// <summary>
    /// New records are created in the local store first, then sent to the server. Edits go either
    /// to the store or to the server and then into the store. Every failure type listed below ends
    /// as a status message with an error code.
    /// </summary>
    private async Task SaveAddressAsync()
    {
        var name = NameTextBox.Text;
        var url = UrlTextBox.Text;
        try
        {
            if (_selectedAddressId is null)
            {
                // The local Add supplies the id the new record is sent with.
                var created = _store.Add(_accountName, name, url);
                if (_saveAddressToServer is not null)
                {
                    try
                    {
                        created = await _saveAddressToServer(created, CancellationToken.None);
                    }
                    catch (LicenseClientException)
                    {
                        // The server refused the record, so the local copy is removed again.
                        _store.Delete(_accountName, created.Id);
                        throw;
                    }
                    // The server's returned record replaces the local copy so both sides agree.
                    _store.Put(_accountName, created);
                }
                _addresses.Add(created);
                _selectedAddressId = created.Id;
                // The new record was appended, so Count - 1 is its index. With three existing
                // records it is 3, which RefreshList maps into the filtered view.
                RefreshList(_addresses.Count - 1);
                SetStatus("常用地址已新增。");
                return;
            }

            var index = _addresses.FindIndex(address => string.Equals(address.Id, _selectedAddressId, StringComparison.Ordinal));
            if (index < 0)
            {
                throw new KeyNotFoundException("常用地址不存在，请重新选择。");
            }
            var existing = _addresses[index];
            // With a server, the local store is not touched until the server accepts the change. A
            // server failure therefore leaves the local record as it was.
            var updated = _saveAddressToServer is null
                ? _store.Update(_accountName, _selectedAddressId, name, url, existing.Platform, existing.Remark)
                : await _saveAddressToServer(new CommonAddress(_selectedAddressId, name, url, existing.Platform, existing.Remark), CancellationToken.None);
            if (_saveAddressToServer is not null)
            {
                _store.Put(_accountName, updated);
            }
            _addresses[index] = updated;
            RefreshList(index);
            SetStatus("常用地址已更新。");
        }
        catch (ArgumentException exception)
        {
            SetStatus(ClientErrorPresenter.Format("常用地址信息无效，请检查名称和直播页地址。", "P-ADDRESS-101", exception));
        }
        catch (InvalidOperationException exception)
        {
            SetStatus(ClientErrorPresenter.Format("常用地址保存失败，请稍后重试。", "P-ADDRESS-102", exception));
        }
        catch (KeyNotFoundException exception)
        {
            SetStatus(ClientErrorPresenter.Format("常用地址不存在，请重新选择。", "P-ADDRESS-103", exception));
        }
        catch (System.IO.IOException exception)
        {
            SetStatus(ClientErrorPresenter.Format("保存常用地址失败，请检查磁盘空间后重试。", "P-ADDRESS-104", exception));
        }
        catch (UnauthorizedAccessException exception)
        {
            SetStatus(ClientErrorPresenter.Format("没有权限保存常用地址，请检查应用权限。", "P-ADDRESS-105", exception));
        }
        catch (JsonException exception)
        {
            SetStatus(ClientErrorPresenter.Format("常用地址数据异常，请重新打开客户端。", "P-ADDRESS-106", exception));
        }
        catch (LicenseClientException exception)
        {
            SetStatus(ClientErrorPresenter.Format("同步常用地址失败，本次修改未完成。", "P-ADDRESS-111", exception));
        }
    }

    /// <summary>
    /// The server is asked to delete before the local store. If the server throws, the local record
    /// and the list stay unchanged.
    /// </summary>
    private async Task DeleteAddressAsync()
    {
        if (_selectedAddressId is null)
        {
            SetStatus("请先选择要删除的常用地址。");
            return;
        }
        var selectedIndex = _addresses.FindIndex(address => string.Equals(address.Id, _selectedAddressId, StringComparison.Ordinal));
        if (selectedIndex < 0)
        {
            SetStatus("常用地址不存在，请重新选择。");
            return;
        }
        var dialog = new ContentDialog
        {
            Title = "删除常用地址",
            Content = "确定删除选中的常用地址吗？",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            XamlRoot = RootGrid.XamlRoot,
        };
        // Any result other than the primary button, including dismissing the dialog, cancels the
        // delete.
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }
        try
        {
            var deleted = _addresses[selectedIndex];
            if (_deleteAddressFromServer is not null)
            {
                await _deleteAddressFromServer(deleted, CancellationToken.None);
            }
            _store.Delete(_accountName, deleted.Id);
            _addresses.RemoveAt(selectedIndex);
            _selectedAddressId = null;
            // When the list becomes empty, the editor is switched to new-record mode so the next
            // save creates a record.
            if (_addresses.Count == 0)
            {
                RefreshList();
                BeginNew();
            }
            else
            {
                // Keeps the selection near the removed item. Deleting index 2 of three records
                // leaves two, so Math.Min(2, 1) selects index 1, the new last record.
                RefreshList(Math.Min(selectedIndex, _addresses.Count - 1));
            }
            SetStatus("常用地址已删除。");
        }
        catch (KeyNotFoundException exception)
        {
            SetStatus(ClientErrorPresenter.Format("常用地址不存在，请刷新后重试。", "P-ADDRESS-107", exception));
        }
        catch (System.IO.IOException exception)
        {
            SetStatus(ClientErrorPresenter.Format("删除常用地址失败，请检查磁盘空间后重试。", "P-ADDRESS-108", exception));
        }
        catch (UnauthorizedAccessException exception)
        {
            SetStatus(ClientErrorPresenter.Format("没有权限删除常用地址，请检查应用权限。", "P-ADDRESS-109", exception));
        }
        catch (JsonException exception)
        {
            SetStatus(ClientErrorPresenter.Format("常用地址数据异常，请重新打开客户端。", "P-ADDRESS-110", exception));
        }
        catch (LicenseClientException exception)
        {
            SetStatus(ClientErrorPresenter.Format("删除常用地址失败，本次删除未完成。", "P-ADDRESS-112", exception));
        }
    }

    /// <summary>
    /// play is false for the use-only button, so the caller gets the address without starting
    /// playback.
    /// </summary>
    private void UseAddress(bool play)
    {
        if (_selectedAddressId is null)
        {
            SetStatus("请先选择要使用的常用地址。");
            return;
        }
        var address = _addresses.FirstOrDefault(item => string.Equals(item.Id, _selectedAddressId, StringComparison.Ordinal));
        if (address is null)
        {
            SetStatus("常用地址不存在，请重新选择。");
            return;
        }
        _useAddress(address.Url, address.Name, play);
        // Close raises Closed, which runs OnClosed and notifies the owner.
        Close();
    }

    private void SetStatus(string value)
    {
        StatusText.Text = value;
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unsubscribing here keeps a later Close from running this handler again.
        Closed -= OnClosed;
        _closed(this);
    }

    /// <summary>
    /// Marks the window disposed and unsubscribes before calling Close, so OnClosed is skipped. The
    /// owner callback is then invoked here instead, still only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Closed -= OnClosed;
        Close();
        _closed(this);
    }
}
