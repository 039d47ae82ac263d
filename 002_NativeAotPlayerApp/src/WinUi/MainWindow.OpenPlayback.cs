/*
 * Handles the window's user actions for account, clipboard, screenshots, images, recharge and
 * starting playback, reporting problems through status text and tracked events rather than letting
 * exceptions escape. Starting playback refreshes license and trial state, asks the playback
 * coordinator to open the stream, then optionally tries video candidates, so a video failure still
 * leaves audio playing. The coordinator snapshot is the shared source of state, and the open path
 * reapplies it on the UI thread in its finally block once the open-request flag has been cleared.
 */
using System.Buffers;
using System.Net.Http.Headers;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Playback;
using NativeAotPlayer.Core.Licensing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using Windows.UI;
using Windows.Media.Core;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow : Window, IAsyncDisposable
{
	/// <summary>
	/// Only the primary button leads to StartLogout. The default button is Close, so pressing Enter
	/// cancels rather than logging out.
	/// </summary>
	private async void ConfirmAndLogoutAsync()
	{
		// Any state other than Idle or Failed counts as a live session and switches the dialog to
		// the stronger warning.
		var state = this._coordinator.Snapshot.State;
		// Any state except Idle or Failed counts as an active session, which switches the dialog
		// to the stronger warning.
		bool isPlaybackSession =
			state != PlaybackState.Idle &&
			state != PlaybackState.Failed;
		// 如果正在播放，退出后将立即停止并清除登录状态。
		// 如果未播放，仅询问是否退出账号。
		var dialog = new ContentDialog
		{
			XamlRoot = this.RootGrid.XamlRoot,
			Title = "退出登录",
			Content = isPlaybackSession
				? "正在播放的内容将会停止，退出后需要重新登录才能继续播放。"
				: "退出后需要重新登录才能播放和查看会员权益。",
			PrimaryButtonText = "退出登录",
			CloseButtonText = "取消",
			DefaultButton = ContentDialogButton.Close,
		};

		var result = await dialog.ShowAsync();
		// Close or any other dismissal returns without changing the login state.
		if (result != ContentDialogResult.Primary)
		{
			return;
		}

		this.StartLogout();
	}

	private async Task OpenLiveScreenshotFolderAsync()
	{
		try
		{
			// The folder is created first so the path lookup below cannot fail on a missing
			// directory. The call does nothing if the folder already exists.
			Directory.CreateDirectory(this._liveScreenshotStore.StorageDirectory);
			var folder = await StorageFolder.GetFolderFromPathAsync(this._liveScreenshotStore.StorageDirectory);
			// A false result from the launcher is reported as ordinary status text, not as an
			// error.
			if (!await Launcher.LaunchFolderAsync(folder))
			{
				this.SetStatus("无法打开截图文件夹。");
			}
		}
		catch (IOException exception)
		{
			this._logger.Error("打开截图文件夹失败。", exception);
			this.SetErrorStatus("无法打开截图文件夹。");
		}
		catch (UnauthorizedAccessException exception)
		{
			this._logger.Error("打开截图文件夹时没有文件权限。", exception);
			this.SetErrorStatus("无法打开截图文件夹。");
		}
	}

	/// <summary>
	/// showUnavailableMessage decides whether misses are reported. suggestOnly parks the URL behind
	/// a confirmation card instead of filling the address box, and both paths emit the same event.
	/// </summary>
	private async Task TryReadClipboardUrlAsync(bool showUnavailableMessage, bool suggestOnly)
	{
		try
		{
			var package = Clipboard.GetContent();
			if (!package.Contains(StandardDataFormats.Text))
			{
				if (showUnavailableMessage)
				{
					this.SetStatus("剪贴板中没有可识别的文本。");
				}
				return;
			}

			var text = await package.GetTextAsync();
			// Only text that yields an http URL passes, so plain words or empty text end here.
			if (!DouyinPageUrlParser.TryExtractHttpUrl(text, out var url))
			{
				if (showUnavailableMessage)
				{
					this.SetStatus("未识别到支持的直播页地址，请粘贴抖音直播链接或分享文案。");
				}
				return;
			}

			if (suggestOnly)
			{
				// The candidate is held until the user confirms it from the suggestion card.
				this._clipboardCandidateUrl = url;
				this.ClipboardSuggestionCard.Visibility = Visibility.Visible;
				this.TrackEvent("clipboard_url_recognized");
				this.SetStatus("已识别剪贴板中的直播地址，请确认是否使用。");
				return;
			}

			this.SetPlaybackAddress(url);
			this.FocusPlaybackAddress();
			this.TrackEvent("clipboard_url_recognized");
			this.SetStatus("已识别直播地址，可以点击“解析并播放”。");
		}
		catch (COMException exception)
		{
			// Clipboard access failures surface as COMException and are turned into a manual-paste
			// hint.
			this._logger.Error("读取剪贴板失败。", exception);
			this.SetErrorStatus("无法读取剪贴板，请手动粘贴直播地址。");
		}
	}

	private async Task OpenPlaybackAsync(string url, bool includeVideo, string shareTitle, bool saveCommonAddress)
	{
		try
		{
			// The per-session flags are reset before the first await so values from a previous
			// session cannot carry over.
			this._audioDetectedForSession = false;
			// 打开播放前先关闭可能残留的视频输出。
			this._currentSessionIncludesVideo = false;
			if (this._modernPlaybackStatusControl is not null)
			{
				await this._modernPlaybackStatusControl.StopVideoAsync(CancellationToken.None);
			}
			this.TrackEvent("playback_connection_started");
			await this.RefreshPlaybackLicenseStateAsync(this._applicationLifetimeToken);
			await this.PrepareTrialForPlaybackAsync(this._lifetimeCts.Token);
			// For example, with no calendar license and 3600 timed seconds left this is true. An
			// active calendar license makes it false whatever the seconds.
			bool hasTimedPlan = !(this._calendarLicenseActive) && this._licenseTimedRemainingSeconds > 0;
			var resolvedTitle = await this._coordinator.OpenAsync(url, this._options, hasTimedPlan, this._applicationLifetimeToken, true, includeVideo);
			if (includeVideo)
			{
				var flvSelection = this._coordinator.Snapshot.FlvSelection;
				IReadOnlyList<string> videoCandidates;
				// The candidate list is preferred. Otherwise the single VideoUrl is used, or an
				// empty list if that is also missing.
				if (flvSelection?.VideoCandidates?.Count > 0)
				{
					videoCandidates = flvSelection.VideoCandidates;
				}
				else
				{
					var videoUrl = flvSelection?.VideoUrl;
					videoCandidates = !string.IsNullOrEmpty(videoUrl) ? new[] { videoUrl } : Array.Empty<string>();
				}
				// A missing control throws, and the general catch below reports it as a playback
				// failure.
				var statusControl = this._modernPlaybackStatusControl
					?? throw new InvalidOperationException("视频播放控件尚未初始化。");
				// A URL that does not parse gives LivePlatform.Unknown.
				var platform = LiveRoomUrlParser.TryParse(url, out var address) ? address.Platform : LivePlatform.Unknown;
				if (await statusControl.TryOpenVideoCandidatesAsync(videoCandidates, platform, this._applicationLifetimeToken))
				{
					this._currentSessionIncludesVideo = true;
				}
				else
				{
					// Video failure is not fatal: the audio session keeps running.
					this._logger.Info("视频候选全部失败，继续保持音频模式。");
				}
			}
			var successfulOpenTitle = resolvedTitle;
			// A non-blank share title replaces the resolved title for both the saved address and
			// the history entry.
			if (!string.IsNullOrWhiteSpace(shareTitle))
			{
				resolvedTitle = shareTitle;
				successfulOpenTitle = shareTitle;
			}
			if (!string.IsNullOrWhiteSpace(successfulOpenTitle))
			{
				this._currentPlaybackTitle = successfulOpenTitle.Trim();
			}
			else
			{
				// The fallback order is the saved address name, then a generic label chosen by
				// includeVideo.
				this._currentPlaybackTitle = GetCommonAddressName(url) ?? (includeVideo ? "实时直播音视频" : "实时直播音频");
			}
			this.RunOnUi(() =>
			{
				this.PlayerTitleText.Text = this._currentPlaybackTitle;
				// The status page opens only if the coordinator has already reached Playing.
				if (this._coordinator.Snapshot.State == PlaybackState.Playing)
				{
					this.ModernPlayerShell.OpenPlaybackStatusPage();
				}
			});
			if (saveCommonAddress)
			{
				await this.SaveCommonAddressAsync(url, resolvedTitle);
			}
			this.SavePlaybackHistory(url, successfulOpenTitle);
			this.TrackEvent("playback_started", new Dictionary<string, string>
			{
				["billing_mode"] = this._coordinator.Snapshot.BillingMode?.ToString() ?? "Unknown",
				["trial_session"] = this._freeTrialSession.ToString()
			});
		}
		catch (OperationCanceledException)
		when (this._applicationLifetimeToken.IsCancellationRequested ||
			Volatile.Read(ref this._stopRequestPending) != 0 ||
			this._coordinator.Snapshot.State == PlaybackState.Idle)
		{
			// Cancellation is treated as expected only during shutdown, a pending stop, or an idle
			// coordinator. Any other cancellation falls through to the general catch.
			this._logger.Info("播放启动已按生命周期请求取消。");
		}
		catch (Exception exception)
		{
			this.CaptureErrorDiagnostic(exception);
			var errorInfo = PlaybackErrorCatalog.FromException(exception);
			this.TrackEvent("playback_failed", new Dictionary<string, string>
			{
				["error_code"] = errorInfo.Code.ToString(),
				["duration_bucket"] = GetDurationBucket(this._coordinator.Snapshot.Elapsed)
			});
			this._logger.Error($"打开播放失败 [{errorInfo.DiagnosticCode}]。", exception);
			// The title is cleared so a failed open shows no title left from the earlier session.
			this._currentPlaybackTitle = null;
			this.SetStatus(ClientErrorPresenter.Format(errorInfo, exception));
		}
		finally
		{
			// Releasing the flag on every outcome lets a later open request start.
			Interlocked.Exchange(ref this._openRequestPending, 0);
			this.RunOnUi(() => this.ApplyPlaybackSnapshot(this._coordinator.Snapshot));
		}
	}

	private static async Task SetImageSourceAsync(Image image, byte[] data, int decodePixelHeight)
	{
		using var stream = new InMemoryRandomAccessStream();
		await stream.WriteAsync(data.AsBuffer());
		// Writing leaves the stream position at its end, so it is rewound before decoding.
		stream.Seek(0);
		var bitmap = new BitmapImage
		{
			DecodePixelHeight = decodePixelHeight
		};
		await bitmap.SetSourceAsync(stream);
		image.Source = bitmap;
	}

	private async Task OpenStepRechargeAsync(
		NativeAotPlayer.Core.Licensing.PaymentProduct product,
		int? timedHours = null,
		NativeAotPlayer.Core.Licensing.RechargeSuggestion suggestion = null)
	{
		var balanceControl = new BalanceRechargeControl();
		balanceControl.Initialize(
			this._licenseClient,
			_logger,
			SetStatus,
			DownloadAnnouncementImageAsync,
			TrackEvent,
			_lifetimeCts.Token);
		var dialog = new ContentDialog
		{
			XamlRoot = this.RootGrid.XamlRoot,
			Title = "分步充值 · " + product.Name,
			Content = balanceControl,
			CloseButtonText = "关闭",
		};
		// A local function captures this dialog so that a completed purchase can close it.
		void BalanceControl_PurchaseCompleted(object sender, EventArgs e) => CompleteBalancePurchase(dialog);
		balanceControl.PurchaseCompleted += BalanceControl_PurchaseCompleted;
		balanceControl.StartFlow(product, timedHours, suggestion);
		try
		{
			await dialog.ShowAsync();
		}
		finally
		{
			// Stopping the flow and invalidating the balance cache happen however the dialog
			// closes, so the next read fetches fresh balance data.
			balanceControl.StopFlow();
			BalanceCenter.InvalidateCache();
		}
	}
}
