/*
 * Shows two license-related dialogs on the main window. The first is a one-time prompt to claim a
 * free trial as active activity time runs out. The second is a notice for a granted
 * activity-duration promotion message. Both read state from a LicenseSummary, return early once
 * disposed or when RootGrid has no XamlRoot, and record each step through TrackEvent. The
 * promotion flow fetches messages from _licenseClient, shows the first matching one, then marks it
 * read on the server, logging license and network errors instead of throwing them.
 */
using System.Net;using Microsoft.UI.Dispatching;using Microsoft.UI.Windowing;using Microsoft.UI.Xaml;using Microsoft.UI.Xaml.Controls;using Microsoft.UI.Xaml.Documents;using Microsoft.UI.Xaml.Media;using Microsoft.UI.Xaml.Navigation;using Microsoft.UI.Text;using NativeAotPlayer.Core;using NativeAotPlayer.Core.Licensing;using System.Threading;namespace NativeAotPlayer.App.WinUi;
internal partial class MainWindow:Window,IAsyncDisposable{
/// <summary>
/// Checks run against the cached _latestLicenseSummary, and the prompt appears only in the last 600
/// seconds: 540 remaining shows it, while 601 returns silently.
/// </summary>
private async Task CheckContinuationPromptAsync(){
    var license = _latestLicenseSummary;
    var remaining = GetActivityRemainingSeconds(license);
    if (_hasPromptedContinuation || !_freeTrialAvailable || !HasActiveActivityAuthorization(license) || remaining > 600 || _disposed || RootGrid.XamlRoot is null) return;
    // The flag is set before the await, so later calls skip the prompt even while this dialog is
    // still open or after it is dismissed.
    _hasPromptedContinuation = true;
    TrackEvent("activity_continuation_prompt_shown", null);
    var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "邀请体验即将到期，无缝接续 30 分钟", Content = $"您的邀请体验还剩约 {PlayerUiPolicy.FormatDurationCn(remaining)}。卡包中有一张 30 分钟体验卡，立即激活即可继续免费播放。", PrimaryButtonText = "一键激活接续", CloseButtonText = "稍后再说", DefaultButton = ContentDialogButton.Primary };
    if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
    TrackEvent("activity_continuation_prompt_clicked", null);
    StartClaimFreeTrial();
}
private async Task SyncAssignedPromotionMessagesAsync(LicenseSummary license,CancellationToken cancellationToken){
    PagedResultDto<PromotionMessage> response;
    try{
        response = await _licenseClient.GetPromotionMessagesAsync(1,20,true,cancellationToken);
    }
    catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){return;}
    catch(LicenseClientException exception){_logger.Error("读取活动时长奖励通知失败。",exception);return;}
    catch(System.Net.Http.HttpRequestException exception){_logger.Error("读取活动时长奖励通知时连接授权服务器失败。",exception);return;}
    catch(System.Text.Json.JsonException exception){_logger.Error("活动时长奖励通知响应格式无效。",exception);return;}
    // Only the first granted-duration message in the fetched page is shown, and other message
    // types are ignored.
    var message = response.Items.FirstOrDefault(item=>item.MessageType==PromotionMessageType.ActivityDurationGranted);
    if (message is null || _disposed || RootGrid.XamlRoot is null) return;
    // A negative total counts as zero, which drops the granted-time sentence and leaves the
    // message body plus the optional expiry line.
    var activityTotal=Math.Max(0,license.ActivityTotalSeconds);
    var expiry = license.ActivityExpiresAt is {} expiresAt ? $"\n有效至：{expiresAt.ToLocalTime():yyyy-MM-dd HH:mm}" : string.Empty;
    var body=activityTotal>0 ? $"{message.Body}\n\n你已获得 {PlayerUiPolicy.FormatDurationCn(activityTotal)} 免费活动时长。{expiry}" : $"{message.Body}{expiry}";
    var dialog=new ContentDialog{XamlRoot=RootGrid.XamlRoot,Title=string.IsNullOrWhiteSpace(message.Title)?"活动时长到账":message.Title,Content=body,PrimaryButtonText=license.IsValid?"立即播放":"知道了",CloseButtonText="知道了",DefaultButton=ContentDialogButton.Primary};
    TrackEvent("activity_duration_notification_shown", null);
    // Play navigates only for a valid license; otherwise either button just closes the dialog.
    if (await dialog.ShowAsync()==ContentDialogResult.Primary&&license.IsValid){TrackEvent("activity_duration_play_clicked", null);NavigateToPage("Playback");FocusPlaybackAddress();}
    // The message is marked read whichever button was pressed, and a failure leaves a status line
    // warning that it will show again.
    try{await _licenseClient.MarkPromotionMessageReadAsync(message.Id,cancellationToken);TrackEvent("activity_duration_notification_read", null);}
    catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){}
    catch(LicenseClientException exception){_logger.Error("标记活动时长奖励通知已读失败。",exception);SetStatus("奖励提示已关闭，但已读状态尚未同步；下次登录会再次显示。");}
    catch(HttpRequestException exception){_logger.Error("标记活动时长奖励通知已读时连接授权服务器失败。",exception);SetStatus("奖励提示已关闭，但已读状态尚未同步；下次登录会再次显示。");}
}
}
