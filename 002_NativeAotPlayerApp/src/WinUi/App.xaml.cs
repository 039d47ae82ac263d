/*
 * Starts the WinUI player. AppRuntime.Create builds every long-lived service once, the App holds a
 * single-instance lock while it runs, and OnLaunched hands the services to MainWindow. Closing the
 * window cancels the shared shutdown token and starts ShutdownAndExitAsync through the shutdown
 * gate. That path uploads pending analytics when the user has opted in, then DisposeAsync releases
 * the window, coordinator, license client, logger and lock in that order. The dispatcher uses
 * explicit shutdown, so the event loop keeps running until Exit() is called at the end of that
 * async path.
 */
using NativeAotPlayer.App.Interop;
using NativeAotPlayer.App.Media;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Browser;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.LiveDiscovery;
using NativeAotPlayer.Core.Logging;
using NativeAotPlayer.Core.Playback;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace NativeAotPlayer.App.WinUi;

/// <summary>
/// 应用程序入口。封装运行时对象和单实例保护的生命周期，
/// 确保异步释放路径而非同步 Dispose。
/// </summary>
public partial class App : Microsoft.UI.Xaml.Application, IAsyncDisposable, IXamlMetadataProvider
{
    private readonly SingleInstanceGuard _singleInstance;
    private readonly AppRuntime _runtime;
    private readonly ShutdownTaskGate _shutdownGate = new();
    /// <summary>
    /// Cancelled when the window closes or on disposal. Its token is passed to MainWindow so window
    /// work can stop once shutdown begins.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    private MainWindow? _window;
    private bool _disposed;

    /// <summary>
    /// A null from TryAcquire means the lock could not be taken, so construction fails before any
    /// runtime object is built.
    /// </summary>
    internal App() : this(
        SingleInstanceGuard.TryAcquire(@"Local\GarneLin-Player")
        ?? throw new InvalidOperationException("无法获取客户端单实例锁。"))
    {
    }

    internal App(SingleInstanceGuard singleInstance)
    {
        _singleInstance = singleInstance;
        // The runtime is created before the handlers are attached because each handler writes to
        // _runtime.Logger.
        _runtime = AppRuntime.Create();
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        // All three hooks are attached before InitializeComponent, so failures while the XAML
        // loads are logged too.
        UnhandledException += OnApplicationUnhandledException;
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _runtime.Logger.Info("应用启动：开始创建主窗口。");
        // Application.Start ends the event loop when the last window closes; the exit work started
        // from Closed runs on this loop, so it lasts until ShutdownAndExitAsync's own Exit().
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        _window = new MainWindow(
            _runtime.Coordinator,
            _runtime.MediaPlayer,
            _runtime.LicenseClient,
            _runtime.Options,
            _runtime.Logger,
            _runtime.CommonAddressStore,
            _runtime.SettingsStore,
            _runtime.Settings,
            _runtime.PlaybackHistoryStore,
            _runtime.AnalyticsStore,
            _runtime.Settings.ExperimentalAudioMode,
            _runtime.Settings.ExperimentalMonoAudio,
            _shutdownCts.Token);
        _window.Closed += OnWindowClosed;
        _window.Activate();
    }

    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        // Detaching first means a repeated Closed does not start a second shutdown from this
        // handler. The returned task is discarded; ShutdownAndExitAsync catches its own failures
        // and always calls Exit.
        _window!.Closed -= OnWindowClosed;
        _shutdownCts.Cancel();
        _ = _shutdownGate.RunAsync(ShutdownAndExitAsync);
    }

    private void OnApplicationUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs args)
    {
        _runtime.Logger.Error("WinUI 未处理异常。", args.Exception);
    }

    private void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs args)
    {
        // ExceptionObject is typed as object and may not be an Exception. In that case it is
        // written into the message text and no exception is passed.
        if (args.ExceptionObject is Exception exception)
        {
            _runtime.Logger.Error($"AppDomain 未处理异常（进程终止={args.IsTerminating}）。", exception);
            return;
        }

        _runtime.Logger.Error($"AppDomain 未处理异常（进程终止={args.IsTerminating}）：{args.ExceptionObject}", null);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        _runtime.Logger.Error("未观察到的后台任务异常。", args.Exception);
    }

    private async Task ShutdownAndExitAsync()
    {
        _runtime.Logger.Info("应用退出开始。");
        try
        {
            // Analytics are sent only when the user has opted in. Otherwise the method goes
            // straight to disposal.
            if (_runtime.Settings.CollectProductImprovementData)
            {
                var pendingEvents = _runtime.AnalyticsStore.Load();
                if (pendingEvents.Count > 0)
                {
                    try
                    {
                        // CancellationToken.None is used because _shutdownCts has already been
                        // cancelled by this point. A batch holds at most the first 50 stored
                        // events, and the version falls back to "unknown" when the assembly has
                        // none.
                        await _runtime.LicenseClient.UploadAnalyticsAsync(new AnonymousAnalyticsBatchRequest(
                            typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown",
                            "windows",
                            pendingEvents
                                .Take(50)
                                .Select(item => new AnonymousAnalyticsEventRequest(item.Name, item.CreatedAtUtc, item.Properties))
                                .ToArray()), CancellationToken.None);
                        // Only the 50 events that were sent are removed. With 120 pending, 70 stay
                        // stored for a later run. If the upload throws, this line is skipped and
                        // all events are kept.
                        _runtime.AnalyticsStore.Remove(pendingEvents.Take(50).ToArray());
                    }
                    catch (Exception exception)
                    {
                        _runtime.Logger.Error("产品改进数据上传失败，将保留本地事件稍后重试。", exception);
                    }
                }
            }

            await DisposeAsync();
        }
        catch (Exception exception)
        {
            try
            {
                // Cleanup may have failed after the logger was disposed, so a logging failure is
                // swallowed to keep the path moving to Exit.
                _runtime.Logger.Error("应用退出清理失败，将继续退出进程。", exception);
            }
            catch (ObjectDisposedException)
            {
                // Logger may already be disposed if cleanup ran partially.
            }
        }
        finally
        {
            // Exit sits in finally because the dispatcher uses explicit shutdown. Without it, a
            // failed cleanup would leave the process running with no window.
            Exit();
        }
    }

    /// <summary>
    /// 异步释放所有资源，在应用退出时调用。
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Later calls return at once, so the window-close path and any direct caller release
        // resources only once.
        if (_disposed) return;
        _disposed = true;

        // This covers callers that reach disposal without the window closing first. Cancelling an
        // already-cancelled source does nothing.
        _shutdownCts.Cancel();

        if (_window is not null)
        {
            _window.Closed -= OnWindowClosed;
            await _window.DisposeAsync();
            _window = null;
        }

        // The coordinator is released before the license client, which it was built with.
        await _runtime.Coordinator.DisposeAsync();
        _runtime.LicenseClient.Dispose();
        AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        UnhandledException -= OnApplicationUnhandledException;
        // This message is written before the logger is disposed on the next line. The
        // single-instance lock is released only after the other resources, so a new instance
        // cannot start before cleanup ends.
        _runtime.Logger.Info("应用资源释放完成。");
        _runtime.Logger.Dispose();
        _singleInstance.Dispose();
        _shutdownCts.Dispose();
    }

    private sealed record AppRuntime(
        AppLogger Logger,
        SettingsStore SettingsStore,
        AppSettings Settings,
        LicenseClient LicenseClient,
        PlaybackCoordinator Coordinator,
        NativeMediaPlayer MediaPlayer,
        GrabSessionOptions Options,
        CommonAddressStore CommonAddressStore,
        PlaybackHistoryStore PlaybackHistoryStore,
        ProductAnalyticsStore AnalyticsStore)
    {
        internal static AppRuntime Create()
        {
            var logger = new AppLogger(null);
            var settingsStore = new SettingsStore(null);
            var settings = settingsStore.Load();
            // Migration applies when the experimental audio mode is on but mono audio is off. For
            // example, true/false becomes true/true. The change is saved so it persists.
            var shouldMigrateMonoAudio = settings.ExperimentalAudioMode && !settings.ExperimentalMonoAudio;
            if (shouldMigrateMonoAudio)
            {
                if (shouldMigrateMonoAudio)
                {
                    settings = settings with { ExperimentalMonoAudio = true };
                }
                // Only IO and permission failures are caught and logged. The migrated settings are
                // still used in memory, and any other exception propagates out of Create.
                try { settingsStore.Save(settings); }
                catch (IOException exception)
                {
                    logger.Error("客户端默认设置迁移未能持久化，本次运行仍使用迁移后的设置。", exception);
                }
                catch (UnauthorizedAccessException exception)
                {
                    logger.Error("客户端默认设置没有保存权限，本次运行仍使用迁移后的设置。", exception);
                }
            }
            // The native library directory is configured before NativeMediaPlayer is constructed
            // below.
            NativeLibraryResolver.Configure(settings.NativeLibraryDirectory);
            var experiment = settings.ExperimentalAudioMode
                ? AudioExperimentOptions.FromName("tempoCompress")
                : AudioExperimentOptions.Default;
            var overriddenLicenseServerUrl = Environment.GetEnvironmentVariable("BELVODEX_LICENSE_SERVER_URL");
            // The environment variable wins whenever it is set. Otherwise, a configured URL that
            // matches the built-in default, ignoring case and a trailing slash, is replaced by the
            // production endpoint list. Any other value is used as the only endpoint.
            IReadOnlyList<string> licenseServerUrls = string.IsNullOrWhiteSpace(overriddenLicenseServerUrl)
                ? string.Equals(settings.LicenseServerUrl.TrimEnd('/'), "https://license.example", StringComparison.OrdinalIgnoreCase)
                    ? LicenseServerEndpoints.Production
                    : [settings.LicenseServerUrl]
                : [overriddenLicenseServerUrl];
            // The first URL is the primary server, and any remaining URLs are passed as additional
            // endpoints.
            var licenseClient = new LicenseClient(licenseServerUrls[0], null, null, null, licenseServerUrls.Skip(1));
            var extractor = new DouyinFlvExtractor();
            var httpSession = new HttpFlvDiscoverySession(new LiveDiscoveryCoordinator(null), logger, null);
            // Both the browser session over CDP and the HTTP discovery session go to the router,
            // which PlaybackCoordinator receives as its stream source.
            var streamSession = new BrowserStreamSessionRouter(
                new CdpBrowserSession(new BrowserLocator(), extractor, logger),
                logger,
                httpSession);
            var mediaPlayer = new NativeMediaPlayer(logger, experiment, settings.ExperimentalMonoAudio, false);
            var coordinator = new PlaybackCoordinator(streamSession, mediaPlayer, licenseClient, logger);
            // The first timeout is fixed at 10 seconds, while the capture timeout comes from
            // settings. Both discovery environment variables are null when unset.
            var options = new GrabSessionOptions(
                TimeSpan.FromSeconds(10),
                settings.CaptureTimeout,
                settings.HeadlessBrowser,
                settings.BrowserPath,
                settings.BrowserEngine,
                Environment.GetEnvironmentVariable("BELVODEX_KUAISHOU_DISCOVER_ENDPOINT"),
                Environment.GetEnvironmentVariable("BELVODEX_KUAISHOU_DISCOVER_AUTHORIZATION"));
            return new(logger, settingsStore, settings, licenseClient, coordinator, mediaPlayer, options, new CommonAddressStore(null), new PlaybackHistoryStore(null), new ProductAnalyticsStore(null));
        }
    }
}
