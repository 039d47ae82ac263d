/*
 * Declares the shared state of the main window, which implements IAsyncDisposable. The state
 * includes size and refresh limits, references to playback, media, licensing, logging, settings
 * and storage services, and the UI dispatcher queue with an application lifetime token. Beside
 * these sit flags, timers and pending values that track startup, login, account,
 * verification-code, payment, trial, announcement and playback-display progress.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.App.Media;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Logging;
using NativeAotPlayer.Core.Playback;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT;
using WinUiApplication = Microsoft.UI.Xaml.Application;
using WinUiVisibility = Microsoft.UI.Xaml.Visibility;

namespace NativeAotPlayer.App.WinUi;

internal sealed partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// 8 * 1024 * 1024 evaluates to 8,388,608 bytes, so the cap is 8 MiB.
    /// </summary>
    private const int MaxAnnouncementImageBytes = 8 * 1024 * 1024;
    private const int MaxAnnouncementImageHeight = 220;
    /// <summary>
    /// 500 milliseconds gives two playback UI refreshes per second.
    /// </summary>
    private const int PlaybackUiRefreshIntervalMilliseconds = 500;

    /// <summary>
    /// The readonly service references here can only be assigned in a field initializer or the
    /// constructor, so they stay fixed for the window's lifetime.
    /// </summary>
    private readonly PlaybackCoordinator _coordinator;
    private readonly NativeMediaPlayer _mediaPlayer;
    private readonly LicenseClient _licenseClient;
    /// <summary>
    /// Not readonly, unlike the services around it, so session options can be replaced after
    /// construction.
    /// </summary>
    private GrabSessionOptions _options;
    private readonly AppLogger _logger;
    private readonly CommonAddressStore _commonAddressStore;
    private readonly PlaybackHistoryStore _playbackHistoryStore;
    private readonly LiveScreenshotStore _liveScreenshotStore;
    private readonly ProductAnalyticsStore _analyticsStore;
    private readonly ProductExperimentAssignment _experimentAssignment;
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// DispatcherQueue is WinUI's queue for the UI thread, so work that touches XAML controls from
    /// other threads has to be posted through it.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// CancellationToken is a struct, so this readonly field holds its own copy of the token taken
    /// at construction.
    /// </summary>
    private readonly CancellationToken _applicationLifetimeToken;
    /// <summary>
    /// Left writable so the loaded settings can be swapped for a new instance.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Null until a timer is created, since the field has no initializer.
    /// </summary>
    private DispatcherQueueTimer? _timedBalanceTimer;
    private ClientAnnouncement? _pendingAnnouncement;
    private string? _pendingAnnouncementError;
    private int _announcementGeneration;
    private bool _startupLicenseQueryStarted;
    private bool _startupReady;
    private bool _initializationCompleted;
    private bool _ignoreAudioToggle;
    private bool _ignoreMonoAudioToggle;
    private bool _ignoreThemeSelection;
    private bool _ignoreBrowserEngineSelection;
    /// <summary>
    /// Starts in Wide layout until something assigns another mode.
    /// </summary>
    private PlayerLayoutMode _layoutMode = PlayerLayoutMode.Wide;
    private bool _experimentalAudioMode;
    private bool _experimentalMonoAudio;
    private bool _loginRegisterMode;
    private bool _loginPasswordResetMode;
    private bool _loginSubmitPending;
    private bool _playerMuted;
    private bool _currentSessionIncludesVideo;
    private string? _currentPlaybackTitle;
    private bool _playerCardWasVisible;
    private PlaybackSnapshot? _latestPlaybackSnapshot;
    private long _licenseTimedRemainingSeconds;
    private bool _calendarLicenseActive;
    private LicenseSummary? _latestLicenseSummary;
    private bool _licenseSummaryKnown;
    private PaymentProduct? _selectedPaymentProduct;
    private string? _pendingPurchaseProductCode;
    private ReferralOverview? _latestReferralOverview;
    private CommonAddressWindow? _commonAddressWindow;
    private int _openRequestPending;
    private int _stopRequestPending;
    private bool _accountRegisterMode;
    private bool _accountPasswordResetMode;
    private bool _paymentCompleted;
    private bool _freeTrialAvailable;
    private bool _freeTrialSession;
    private bool _hasPromptedContinuation;
    private bool _firstRechargeOfferShown;
    private bool _trialEndPromptShown;
    private bool _audioDetectedForSession;
    private bool _loginVerificationCodeSent;
    private bool _accountVerificationCodeSent;
    private bool _loginCodeSendPending;
    private bool _accountCodeSendPending;
    private bool _accountSubmitPending;
    /// <summary>
    /// Both retry times start null, because nullable fields default to null.
    /// </summary>
    private DateTime? _loginVerificationRetryAfter;
    private DateTime? _accountVerificationRetryAfter;
    private DispatcherQueueTimer? _verificationCodeTimer;
    private string? _pendingPlaybackUrl;
    private string? _pendingPlaybackShareTitle;
    private bool _pendingPlaybackSaveCommonAddress;
    private bool _pendingPlaybackIncludeVideo;
    private string? _clipboardCandidateUrl;
    private string? _commonAddressAccountName;
    private PlaybackStatusControl? _modernPlaybackStatusControl;
    private bool _pageContentAttached;
    private bool _rootGridLoaded;
    /// <summary>
    /// Initialized to "none" so this non-nullable string holds text before any error diagnostic is
    /// recorded.
    /// </summary>
    private string _lastErrorDiagnostic = "none";
    /// <summary>
    /// Flag kept next to the IAsyncDisposable implementation to record whether disposal has
    /// happened.
    /// </summary>
    private bool _disposed;
    private const string PlanCheckBadgeTag = "PlanCheckBadge";
}
