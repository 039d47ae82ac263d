/*
 * Describes an asynchronously disposable session that turns a page URL and options into a grab
 * result, with a reset step and optional title capture.
 */
namespace NativeAotPlayer.Core.Browser;

public interface IFlvStreamSession : IAsyncDisposable
{
    string LastBrowserVersion { get; }

    Task ResetAsync();

    Task<GrabResult> GrabFlvUrlAsync(
        string pageUrl,
        GrabSessionOptions options,
        CancellationToken cancellationToken,
        bool capturePageTitle = false);
}
