/*
 * Stops playback and handles video failures. StopAsync stops the audio coordinator and the video
 * control together. A failure is logged and shown in the status, and in every case the
 * pending-stop flag is cleared and the UI is refreshed. HandleVideoPlaybackFailureAsync drops the
 * video flag, stops the audio session and shows the video error.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using System;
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
    private async Task StopAsync()
    {
        try
        {
            // When no status control exists, only the coordinator is stopped.
            Task videoStop = _modernPlaybackStatusControl?.StopVideoAsync(CancellationToken.None) ?? Task.CompletedTask;
            await Task.WhenAll(_coordinator.StopAsync(CancellationToken.None), videoStop);
            _currentSessionIncludesVideo = false;
        }
        catch (Exception exception)
        {
            var error = PlaybackErrorCatalog.FromException(exception);
            _logger.Error("停止播放失败 [" + error.DiagnosticCode + "]。", exception);
            SetStatus(ClientErrorPresenter.Format(error, exception));
        }
        finally
        {
            // Cleared in finally, so a failed stop still allows a new stop request. The snapshot
            // is applied on the UI thread.
            Interlocked.Exchange(ref _stopRequestPending, 0);
            RunOnUi(() => ApplyPlaybackSnapshot(_coordinator.Snapshot));
        }
    }

    private async Task HandleVideoPlaybackFailureAsync(Exception exception)
    {
        _currentSessionIncludesVideo = false;
        CaptureErrorDiagnostic(exception);
        var error = PlaybackErrorCatalog.FromException(exception);
        _logger.Error("视频播放失败 [" + error.DiagnosticCode + "]。", exception);
        try
        {
            // A failure to stop the audio session is only logged, so the original video error is
            // still the one shown.
            await _coordinator.StopAsync(CancellationToken.None);
        }
        catch (Exception stopException)
        {
            _logger.Error("视频失败后停止音频会话失败。", stopException);
        }

        SetErrorStatus(ClientErrorPresenter.Format(error, exception));
    }
}
