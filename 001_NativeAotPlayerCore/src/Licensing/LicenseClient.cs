/*
 * Client for a licensing web service that covers account registration, login and token refresh,
 * license and payment queries, referral and reward endpoints, and a playback session kept alive by
 * heartbeats. Nearly every public method ends in one of three private send helpers, which
 * optionally call EnsureAuthenticatedAsync, then SendHttpAsync, then EnsureSuccessAsync, and
 * finally deserialize the body with source-generated JSON metadata. Access and refresh tokens and
 * an installation id persist through DpapiSecretStore. The access token, its expiry, the current
 * playback session and the cached license figures also live in fields that every call shares.
 * SendHttpAsync picks a healthy server from the configured list once and moves to another one on
 * network failures or gateway errors. Server error bodies become LicenseClientException carrying
 * the status, an error code and a retry time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Owns its HttpClient and both semaphores, which Dispose releases; the values written to the
/// secret store are left in place when the instance is disposed.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// Keys under which values are kept in the secret store. ClearLocalAuthentication deletes the
    /// three token entries, and nothing in this class deletes the installation id entry.
    /// </summary>
    private const string InstallationIdName = "installation-id";
    private const string RefreshTokenName = "refresh-token";
    private const string AccessTokenName = "access-token";
    /// <summary>
    /// The expiry is stored as round-trip O-format text by SetTokenPair and parsed back by
    /// LoadPersistedTokens.
    /// </summary>
    private const string AccessTokenExpiresAtName = "access-token-expires-at";
    /// <summary>
    /// Monitor lock that keeps the in-memory access token and its expiry consistent as a pair. It
    /// also guards _referralOverviewInFlight.
    /// </summary>
    private readonly object _tokenSync = new();
    private readonly HttpClient _httpClient;
    private readonly DpapiSecretStore _secretStore;
    /// <summary>
    /// Serializes health probing, so concurrent requests neither probe the /health endpoints at the
    /// same time nor overwrite each other's choice of active index.
    /// </summary>
    private readonly SemaphoreSlim _endpointSelectionLock = new(1, 1);
    /// <summary>
    /// Makes the check-then-refresh in EnsureAuthenticatedAsync atomic. When two calls both find
    /// the token expired, the second waits, then sees the token stored by the first refresh and
    /// returns without refreshing again. The semaphore is not reentrant, so nothing that runs while
    /// it is held may require authentication.
    /// </summary>
    private readonly SemaphoreSlim _authenticationLock = new(1, 1);
    /// <summary>
    /// Distinct endpoints, primary first, each without a trailing slash. NormalizeServerBaseUrls
    /// guarantees at least one entry.
    /// </summary>
    private readonly string[] _serverBaseUrls;
    private readonly string _installationId;
    /// <summary>
    /// Receives the full referral-center URL; injectable through the constructor, with
    /// LaunchBrowser as the default.
    /// </summary>
    private readonly Action<string> _browserLauncher;
    private string? _accessToken;
    /// <summary>
    /// Compared against DateTime.UtcNow with a one-minute margin. The default value means no usable
    /// token.
    /// </summary>
    private DateTime _accessTokenExpiresAt;
    /// <summary>
    /// The single active playback session. Heartbeat, pause, resume and close compare their session
    /// token with it before and after awaiting, so a session that was replaced or cleared in the
    /// meantime is never overwritten by a stale reply.
    /// </summary>
    private PlaybackSession? _playbackSession;
    /// <summary>
    /// Shared task for concurrent GetReferralOverviewAsync callers;
    /// ClearReferralOverviewInFlightAsync resets it to null once it finishes.
    /// </summary>
    private Task<ReferralOverview>? _referralOverviewInFlight;
    /// <summary>
    /// Index into _serverBaseUrls that every request uses. It stays 0, the primary, until a health
    /// probe selects another endpoint.
    /// </summary>
    private int _activeEndpointIndex;
    /// <summary>
    /// Set once the startup probe has run, even if no endpoint answered, so later requests skip
    /// probing; it is also set whenever an alternate endpoint is chosen.
    /// </summary>
    private bool _endpointSelectionCompleted;
    private bool _disposed;

    /// <summary>
    /// Performs no network I/O. URLs are validated first, so a bad URL throws ArgumentException
    /// before any HttpClient exists. The secret store is built from secretDirectory before the
    /// installation id and the tokens are read through it.
    /// </summary>
    public LicenseClient(
        string serverBaseUrl,
        string? secretDirectory = null,
        HttpMessageHandler? handler = null,
        Action<string>? browserLauncher = null,
        IEnumerable<string>? fallbackServerBaseUrls = null)
    {
        // Placing the primary URL ahead of the fallbacks gives it index 0, so it wins the startup
        // probe whenever it answers.
        _serverBaseUrls = NormalizeServerBaseUrls([serverBaseUrl, .. fallbackServerBaseUrls ?? []], nameof(serverBaseUrl));
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        // Every request uses exactly HTTP/1.1, with no upgrade or downgrade. The 30-second timeout
        // surfaces as TaskCanceledException, which IsEndpointFailure counts as an endpoint failure
        // when the caller has not cancelled.
        _httpClient.DefaultRequestVersion = HttpVersion.Version11;
        _httpClient.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        _secretStore = new DpapiSecretStore(secretDirectory);
        // Reads through _secretStore, so this call has to stay after the store is created.
        _installationId = LoadOrCreateInstallationId();
        _browserLauncher = browserLauncher ?? LaunchBrowser;
        // Only an access token with more than a minute left is restored. The refresh token stays
        // in the store and is read only when needed.
        LoadPersistedTokens();
    }

    /// <summary>
    /// Cached from the last license summary, new playback session, heartbeat, or pause/resume
    /// response. ClearLocalAuthentication resets these to null and 0.
    /// </summary>
    public DateTime? LicenseExpiresAt { get; private set; }
    public long TimedRemainingSeconds { get; private set; }
    public string InstallationId => _installationId;
    /// <summary>
    /// Follows the active endpoint, so the value can change after a failover.
    /// </summary>
    public string ServerBaseUrl => _serverBaseUrls[_activeEndpointIndex];
    /// <summary>
    /// Only GetMeAsync sets this, and ClearLocalAuthentication clears it.
    /// </summary>
    public ClientMe? CurrentUser { get; private set; }
    public bool HasPlaybackSession => _playbackSession is not null;
    /// <summary>
    /// Read without locking; callers see whichever session was stored last.
    /// </summary>
    public PlaybackSession? CurrentPlaybackSession => _playbackSession;
    /// <summary>
    /// Raised after CreatePlaybackSessionAsync has stored the new session and license figures, on
    /// the thread running that method's continuation. An exception thrown by a handler reaches that
    /// method's caller even though the session is already stored.
    /// </summary>
    public event Action? PlaybackSessionCreated;

    /// <summary>
    /// First registration step; unauthenticated, and nothing is stored locally from the reply.
    /// </summary>
    public Task<RegistrationCodeSent> SendRegistrationCodeAsync(
        string userName,
        string email,
        string password,
        CancellationToken cancellationToken)
        => PostAsync<SendRegistrationCodeRequest, RegistrationCodeSent>(
            "/api/client/auth/register/send-code",
            new SendRegistrationCodeRequest(userName, email, password),
            LicenseJsonContext.Default.SendRegistrationCodeRequest,
            LicenseJsonContext.Default.RegistrationCodeSent,
            cancellationToken,
            requiresAuthentication: false);

    /// <summary>
    /// Second registration step. The returned ClientMe is not cached in CurrentUser and no tokens
    /// are stored, so authenticated endpoints still need LoginAsync or an existing refresh token.
    /// </summary>
    public Task<ClientMe> ConfirmRegistrationAsync(
        string email,
        string code,
        CancellationToken cancellationToken)
        => PostAsync<ConfirmRegistrationRequest, ClientMe>(
            "/api/client/auth/register/confirm",
            new ConfirmRegistrationRequest(email, code),
            LicenseJsonContext.Default.ConfirmRegistrationRequest,
            LicenseJsonContext.Default.ClientMe,
            cancellationToken,
            requiresAuthentication: false);

    /// <summary>
    /// Requires a signed-in user. Any response body is ignored; only the status is checked.
    /// </summary>
    public Task BindReferralAsync(string referralCode, CancellationToken cancellationToken)
        => SendWithoutResponseAsync(
            HttpMethod.Post,
            "/api/client/referral/bind",
            new BindReferralRequest(referralCode),
            LicenseJsonContext.Default.BindReferralRequest,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PasswordResetCodeSent> SendPasswordResetCodeAsync(
        string email,
        CancellationToken cancellationToken)
        => PostAsync<SendPasswordResetCodeRequest, PasswordResetCodeSent>(
            "/api/client/auth/password-reset/send-code",
            new SendPasswordResetCodeRequest(email),
            LicenseJsonContext.Default.SendPasswordResetCodeRequest,
            LicenseJsonContext.Default.PasswordResetCodeSent,
            cancellationToken,
            requiresAuthentication: false);

    public Task ConfirmPasswordResetAsync(
        string email,
        string code,
        string newPassword,
        CancellationToken cancellationToken)
        => SendWithoutResponseAsync(
            HttpMethod.Post,
            "/api/client/auth/password-reset/confirm",
            new ConfirmPasswordResetRequest(email, code, newPassword),
            LicenseJsonContext.Default.ConfirmPasswordResetRequest,
            cancellationToken,
            requiresAuthentication: false);

    /// <summary>
    /// Chooses the registration step by whether a code is given. A null, empty or whitespace code
    /// sends the code; otherwise the code is confirmed using only email and code.
    /// </summary>
    public async Task RegisterAsync(
        string userName,
        string email,
        string password,
        string? code,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            await SendRegistrationCodeAsync(userName, email, password, cancellationToken);
            return;
        }

        await ConfirmRegistrationAsync(email, code, cancellationToken);
    }

    /// <summary>
    /// Same as the first step of the overload above.
    /// </summary>
    public async Task RegisterAsync(
        string userName,
        string email,
        string password,
        CancellationToken cancellationToken)
        => await SendRegistrationCodeAsync(userName, email, password, cancellationToken);

    /// <summary>
    /// On success SetTokenPair stores the returned access and refresh tokens. This call does not
    /// fetch the user or the license.
    /// </summary>
    public Task LoginAsync(string userName, string password, CancellationToken cancellationToken)
        => LoginWithPasswordAsync(userName, password, cancellationToken);

    /// <summary>
    /// Ensures an access token with more than a minute of life before an authenticated call.
    /// Example: a token expiring in 30 seconds fails the check, so the stored refresh token is
    /// exchanged for a new pair, while a token expiring in 10 minutes returns at once. Throws
    /// Unauthorized when no refresh token is stored.
    /// </summary>
    public async Task EnsureAuthenticatedAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await _authenticationLock.WaitAsync(cancellationToken);
        try
        {
            string? accessToken;
            DateTime accessTokenExpiresAt;
            // Both fields are copied under one lock so the token and its expiry always come from
            // the same pair.
            lock (_tokenSync)
            {
                accessToken = _accessToken;
                accessTokenExpiresAt = _accessTokenExpiresAt;
            }

            if (!string.IsNullOrWhiteSpace(accessToken) && accessTokenExpiresAt > DateTime.UtcNow.AddMinutes(1))
            {
                return;
            }

            // The refresh token is read from the store each time rather than kept in memory.
            var refreshToken = _secretStore.Read(RefreshTokenName);
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new LicenseClientException(HttpStatusCode.Unauthorized, "请先登录。");
            }

            // RefreshAsync posts with requiresAuthentication false. If it required authentication,
            // it would re-enter this method and wait forever on the semaphore already held.
            try
            {
                await RefreshAsync(refreshToken, cancellationToken);
            }
            catch (LicenseClientException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // A 401 or 403 means the stored refresh token was rejected, so the tokens,
                // session, user and cached license data are dropped before rethrowing. Network
                // errors and other server errors keep them, so a later call can retry the refresh.
                ClearLocalAuthentication();
                throw;
            }
        }
        finally
        {
            // Released in finally so that a failed or cancelled refresh does not block later
            // callers.
            _authenticationLock.Release();
        }
    }

    /// <summary>
    /// Caches the result in CurrentUser, which ReportPlaybackFailureAsync checks before sending.
    /// </summary>
    public async Task<ClientMe> GetMeAsync(CancellationToken cancellationToken)
    {
        var me = await SendAsync<ClientMe>(
            HttpMethod.Get,
            "/api/client/me",
            request: null,
            LicenseJsonContext.Default.ClientMe,
            cancellationToken,
            requiresAuthentication: true);
        CurrentUser = me;
        return me;
    }

    public Task<ServerCommonAddress[]> GetCommonAddressesAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/common-addresses",
            request: null,
            LicenseJsonContext.Default.ServerCommonAddressArray,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// Posts to the collection path; UpdateCommonAddressAsync uses PUT on the item path instead.
    /// </summary>
    public Task<ServerCommonAddress> UpsertCommonAddressAsync(
        CommonAddressRequest request,
        CancellationToken cancellationToken)
        => PostAsync<CommonAddressRequest, ServerCommonAddress>(
            "/api/client/common-addresses",
            request,
            LicenseJsonContext.Default.CommonAddressRequest,
            LicenseJsonContext.Default.ServerCommonAddress,
            cancellationToken);

    /// <summary>
    /// The id uses the D format: 32 hex digits in hyphenated groups, without braces.
    /// </summary>
    public Task<ServerCommonAddress> UpdateCommonAddressAsync(
        Guid id,
        CommonAddressRequest request,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Put,
            $"/api/client/common-addresses/{id:D}",
            request,
            LicenseJsonContext.Default.CommonAddressRequest,
            LicenseJsonContext.Default.ServerCommonAddress,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// Sends no body, because a null requestType tells CreateRequest not to attach content.
    /// </summary>
    public Task DeleteCommonAddressAsync(Guid id, CancellationToken cancellationToken)
        => SendWithoutResponseAsync(
            HttpMethod.Delete,
            $"/api/client/common-addresses/{id:D}",
            request: null,
            requestType: null,
            cancellationToken,
            requiresAuthentication: true);

    public Task<ClientDevice[]> GetDevicesAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/devices",
            request: null,
            LicenseJsonContext.Default.ClientDeviceArray,
            cancellationToken,
            requiresAuthentication: true);

    public Task ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken)
        => SendWithoutResponseAsync(
            HttpMethod.Post,
            "/api/client/password",
            new ChangePasswordRequest(currentPassword, newPassword),
            LicenseJsonContext.Default.ChangePasswordRequest,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// Posts with an empty body to the unbind path of that device.
    /// </summary>
    public Task UnbindDeviceAsync(Guid deviceId, CancellationToken cancellationToken)
        => SendWithoutResponseAsync(
            HttpMethod.Post,
            $"/api/client/devices/{deviceId:D}/unbind",
            request: null,
            requestType: null,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// Delegates to a private async method so the optional user lookup and the send run as one
    /// task.
    /// </summary>
    public Task ReportPlaybackFailureAsync(
        PlaybackFailureReport report,
        CancellationToken cancellationToken)
        => ReportPlaybackFailureCoreAsync(report, cancellationToken);

    /// <summary>
    /// Marked unauthenticated, but CreateRequest still adds the bearer header whenever an access
    /// token is held.
    /// </summary>
    public Task<AnonymousAnalyticsAcceptedDto> UploadAnalyticsAsync(
        AnonymousAnalyticsBatchRequest request,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/analytics/events",
            request,
            LicenseJsonContext.Default.AnonymousAnalyticsBatchRequest,
            LicenseJsonContext.Default.AnonymousAnalyticsAcceptedDto,
            cancellationToken,
            requiresAuthentication: false);

    private async Task ReportPlaybackFailureCoreAsync(
        PlaybackFailureReport report,
        CancellationToken cancellationToken)
    {
        // When no user is cached, one lookup is tried first. Any failure from it is swallowed
        // unless the caller's token is cancelled; in that case the exception propagates and the
        // report is not sent. The report itself requires authentication, so an authentication
        // failure still surfaces from the send below.
        if (CurrentUser is null)
        {
            try
            {
                await GetMeAsync(cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        await SendWithoutResponseAsync(
            HttpMethod.Post,
            "/api/client/playback/failure",
            report,
            LicenseJsonContext.Default.PlaybackFailureReport,
            cancellationToken,
            requiresAuthentication: true);
    }

    /// <summary>
    /// Refreshes the cached LicenseExpiresAt and TimedRemainingSeconds from the summary.
    /// </summary>
    public async Task<LicenseSummary> GetLicenseAsync(CancellationToken cancellationToken)
    {
        var license = await SendAsync<LicenseSummary>(
            HttpMethod.Get,
            "/api/client/license",
            request: null,
            LicenseJsonContext.Default.LicenseSummary,
            cancellationToken,
            requiresAuthentication: true);
        LicenseExpiresAt = license.ExpiresAt;
        TimedRemainingSeconds = license.TimedRemainingSeconds;
        return license;
    }

    public Task<PaymentProduct[]> GetPaymentProductsAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/payment/products",
            request: null,
            LicenseJsonContext.Default.PaymentProductArray,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PaymentOrder> CreatePaymentOrderAsync(
        string productCode,
        int? timedHours,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/payment/orders",
            new CreatePaymentOrderRequest(productCode, timedHours),
            LicenseJsonContext.Default.CreatePaymentOrderRequest,
            LicenseJsonContext.Default.PaymentOrder,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PaymentOrder> GetPaymentOrderAsync(Guid orderId, CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            $"/api/client/payment/orders/{orderId:D}",
            request: null,
            LicenseJsonContext.Default.PaymentOrder,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// The page is raised to at least 1 and the page size clamped to 1 through 100 before sending.
    /// Example: page 0 with size 500 goes out as page=1&amp;pageSize=100. The status uses the enum
    /// member name and is omitted when null.
    /// </summary>
    public Task<PaymentOrderListResult> GetPaymentOrdersAsync(
        int page,
        int pageSize,
        PaymentOrderStatus? status,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/payment/orders",
                ("page", Math.Max(1, page).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("pageSize", Math.Clamp(pageSize, 1, 100).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("status", status?.ToString())),
            request: null,
            LicenseJsonContext.Default.PaymentOrderListResult,
            cancellationToken,
            requiresAuthentication: true);

    public Task<ClientBalance> GetBalanceAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/balance",
            request: null,
            LicenseJsonContext.Default.ClientBalance,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// Same paging bounds as GetPaymentOrdersAsync, without a status filter.
    /// </summary>
    public Task<BalanceTransactionListResult> GetBalanceTransactionsAsync(
        int page,
        int pageSize,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/balance/transactions",
                ("page", Math.Max(1, page).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("pageSize", Math.Clamp(pageSize, 1, 100).ToString(System.Globalization.CultureInfo.InvariantCulture))),
            request: null,
            LicenseJsonContext.Default.BalanceTransactionListResult,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// BuildQuery drops empty values, so timedHours is left out of the query when it is null.
    /// </summary>
    public Task<RechargeSuggestion> GetRechargeSuggestionAsync(
        string productCode,
        int? timedHours,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/balance/recharge-suggestion",
                ("productCode", productCode),
                ("timedHours", timedHours?.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            request: null,
            LicenseJsonContext.Default.RechargeSuggestion,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// The amount travels as a decimal in the JSON body; no range check is applied locally.
    /// </summary>
    public Task<BalanceRechargeOrder> CreateBalanceRechargeAsync(
        decimal amount,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/balance/recharges",
            new CreateBalanceRechargeRequest(amount),
            LicenseJsonContext.Default.CreateBalanceRechargeRequest,
            LicenseJsonContext.Default.BalanceRechargeOrder,
            cancellationToken,
            requiresAuthentication: true);

    public Task<BalanceRechargeOrder> GetBalanceRechargeAsync(Guid orderId, CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            $"/api/client/balance/recharges/{orderId:D}",
            request: null,
            LicenseJsonContext.Default.BalanceRechargeOrder,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// Posts the product code and optional hours to the balance purchase path and returns the
    /// resulting PaymentOrder.
    /// </summary>
    public Task<PaymentOrder> PurchaseWithBalanceAsync(
        string productCode,
        int? timedHours,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/balance/purchase",
            new BalancePurchaseRequest(productCode, timedHours),
            LicenseJsonContext.Default.BalancePurchaseRequest,
            LicenseJsonContext.Default.PaymentOrder,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// Merges concurrent callers into one request. While a request is running, later callers wait
    /// on the same task through WaitAsync with their own token, so cancelling a later caller ends
    /// only its own wait. The first caller's token governs the request itself, and cancelling it
    /// cancels every waiter. A finished task is never reused, so each call after completion starts
    /// a new request.
    /// </summary>
    public Task<ReferralOverview> GetReferralOverviewAsync(CancellationToken cancellationToken)
    {
        lock (_tokenSync)
        {
            var inFlight = _referralOverviewInFlight;
            if (inFlight is not null && !inFlight.IsCompleted)
            {
                return inFlight.WaitAsync(cancellationToken);
            }

            // SendAsync runs synchronously up to its first await while this lock is held. Monitor
            // locks are reentrant, so the _tokenSync locks it takes on this same thread do not
            // block.
            var request = SendAsync(
                HttpMethod.Get,
                "/api/client/referral",
                request: null,
                LicenseJsonContext.Default.ReferralOverview,
                cancellationToken,
                requiresAuthentication: true);
            _referralOverviewInFlight = request;
            // Fire-and-forget cleanup that clears the field when this task ends, whether it
            // succeeds, fails or is cancelled.
            _ = ClearReferralOverviewInFlightAsync(request);
            return request;
        }
    }

    private async Task ClearReferralOverviewInFlightAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
            // The caller of the first request observes the exception. Background
            // cleanup only releases the in-flight task reference.
        }
        lock (_tokenSync)
        {
            // ReferenceEquals keeps a late cleanup from clearing a newer request that has already
            // replaced this one.
            if (ReferenceEquals(_referralOverviewInFlight, task))
            {
                _referralOverviewInFlight = null;
            }
        }
    }

    /// <summary>
    /// A null or blank channel is left out of the query.
    /// </summary>
    public Task<ReferralLink> GetReferralLinkAsync(
        string? channel,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery("/api/client/referral/link", ("channel", channel)),
            request: null,
            LicenseJsonContext.Default.ReferralLink,
            cancellationToken,
            requiresAuthentication: true);

    public Task<ReferralLink> GetReferralLinkAsync(CancellationToken cancellationToken)
        => GetReferralLinkAsync(channel: null, cancellationToken);

    public Task<ReferralChannel[]> GetReferralChannelsAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/referral/channels",
            request: null,
            LicenseJsonContext.Default.ReferralChannelArray,
            cancellationToken,
            requiresAuthentication: true);

    public Task<ReferralAttribution> GetReferralAttributionAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/referral/attribution",
            request: null,
            LicenseJsonContext.Default.ReferralAttribution,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PromotionTask[]> GetPromotionTasksAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/promotion/tasks",
            request: null,
            LicenseJsonContext.Default.PromotionTaskArray,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PromotionBenefit[]> GetPromotionBenefitsAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/benefits",
            request: null,
            LicenseJsonContext.Default.PromotionBenefitArray,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PromotionTasksOverview> GetPromotionTasksOverviewAsync(
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/tasks",
            request: null,
            LicenseJsonContext.Default.PromotionTasksOverview,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// pageIndex and pageSize are sent as given, without the clamping that the payment and balance
    /// lists apply. The parameterless overload asks for page 1 with 20 entries.
    /// </summary>
    public Task<PagedResultDto<PointLedgerEntry>> GetPointLedgerAsync(
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/rewards/points/ledger",
                ("pageIndex", pageIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("pageSize", pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            request: null,
            LicenseJsonContext.Default.PagedResultDtoPointLedgerEntry,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PagedResultDto<PointLedgerEntry>> GetPointLedgerAsync(
        CancellationToken cancellationToken)
        => GetPointLedgerAsync(1, 20, cancellationToken);

    public Task<PagedResultDto<ReferralInvitation>> GetInvitationsAsync(
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/referral/invitations",
                ("pageIndex", pageIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("pageSize", pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            request: null,
            LicenseJsonContext.Default.PagedResultDtoReferralInvitation,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PagedResultDto<ReferralInvitation>> GetInvitationsAsync(
        CancellationToken cancellationToken)
        => GetInvitationsAsync(1, 20, cancellationToken);

    /// <summary>
    /// Alias for GetInvitationsAsync.
    /// </summary>
    public Task<PagedResultDto<ReferralInvitation>> GetReferralInvitationsAsync(
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken)
        => GetInvitationsAsync(pageIndex, pageSize, cancellationToken);

    /// <summary>
    /// A new request id is generated on every call, so two calls are two separate redemptions. To
    /// repeat the same redemption, pass the same id to the other overload.
    /// </summary>
    public Task<PointRedemption> RedeemPointsForDurationAsync(
        int points,
        CancellationToken cancellationToken)
        => RedeemPointsForDurationAsync(Guid.NewGuid(), points, cancellationToken);

    /// <summary>
    /// The id appears both in the JSON body and, in D format, as the Idempotency-Key header.
    /// </summary>
    public Task<PointRedemption> RedeemPointsForDurationAsync(
        Guid requestId,
        int points,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/rewards/points/redemptions",
            new RedeemPointsRequest(requestId, points),
            LicenseJsonContext.Default.RedeemPointsRequest,
            LicenseJsonContext.Default.PointRedemption,
            cancellationToken,
            idempotencyKey: requestId.ToString("D"),
            requiresAuthentication: true);

    public Task<MarketingPointsOverview> GetMarketingPointsOverviewAsync(
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/points",
            request: null,
            LicenseJsonContext.Default.MarketingPointsOverview,
            cancellationToken,
            requiresAuthentication: true);

    public Task<CommissionOverview> GetCommissionOverviewAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/commission",
            request: null,
            LicenseJsonContext.Default.CommissionOverview,
            cancellationToken,
            requiresAuthentication: true);

    public Task<CommissionTierProgress> GetCommissionTierProgressAsync(
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/commission/tier-progress",
            request: null,
            LicenseJsonContext.Default.CommissionTierProgress,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// The status is sent by enum member name and omitted when null.
    /// </summary>
    public Task<PagedResultDto<CommissionLedgerEntry>> GetCommissionLedgerAsync(
        int pageIndex,
        int pageSize,
        CommissionLedgerEntryStatus? status,
        CancellationToken cancellationToken)
    {
        var statusText = status?.ToString();
        return SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/rewards/commission/ledger",
                ("pageIndex", pageIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("pageSize", pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("status", statusText)),
            request: null,
            LicenseJsonContext.Default.PagedResultDtoCommissionLedgerEntry,
            cancellationToken,
            requiresAuthentication: true);
    }

    public Task<PagedResultDto<CommissionLedgerEntry>> GetCommissionLedgerAsync(
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken)
        => GetCommissionLedgerAsync(pageIndex, pageSize, status: null, cancellationToken);

    public Task<PagedResultDto<CommissionLedgerEntry>> GetCommissionLedgerAsync(
        CancellationToken cancellationToken)
        => GetCommissionLedgerAsync(1, 20, status: null, cancellationToken);

    public Task<CommissionRules> GetCommissionRulesAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/commission/rules",
            request: null,
            LicenseJsonContext.Default.CommissionRules,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// This overload sends no idempotency key.
    /// </summary>
    public Task<RealNameVerification> SubmitRealNameAsync(
        string legalName,
        string identityNumber,
        CancellationToken cancellationToken)
        => SubmitRealNameAsync(legalName, identityNumber, idempotencyKey: null, cancellationToken);

    /// <summary>
    /// A null or blank key still goes into the body, but CreateRequest adds no Idempotency-Key
    /// header for it.
    /// </summary>
    public Task<RealNameVerification> SubmitRealNameAsync(
        string legalName,
        string identityNumber,
        string? idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/rewards/real-name",
            new SubmitRealNameRequest(legalName, identityNumber, idempotencyKey),
            LicenseJsonContext.Default.SubmitRealNameRequest,
            LicenseJsonContext.Default.RealNameVerification,
            cancellationToken,
            idempotencyKey: idempotencyKey,
            requiresAuthentication: true);

    public Task<WithdrawalRequest[]> GetWithdrawalsAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/rewards/withdrawals",
            request: null,
            LicenseJsonContext.Default.WithdrawalRequestArray,
            cancellationToken,
            requiresAuthentication: true);

    public Task<WithdrawalRequest> CreateWithdrawalAsync(
        decimal amount,
        string payoutChannel,
        string payoutAccount,
        CancellationToken cancellationToken)
        => CreateWithdrawalAsync(amount, payoutChannel, payoutAccount, idempotencyKey: null, cancellationToken);

    /// <summary>
    /// The same key goes into the body and, when not blank, the header. Payout details are sent as
    /// given.
    /// </summary>
    public Task<WithdrawalRequest> CreateWithdrawalAsync(
        decimal amount,
        string payoutChannel,
        string payoutAccount,
        string? idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/rewards/withdrawals",
            new CreateWithdrawalRequest(amount, payoutChannel, payoutAccount, idempotencyKey),
            LicenseJsonContext.Default.CreateWithdrawalRequest,
            LicenseJsonContext.Default.WithdrawalRequest,
            cancellationToken,
            idempotencyKey: idempotencyKey,
            requiresAuthentication: true);

    public Task<PagedResultDto<PromotionMaterial>> GetPromotionMaterialsAsync(
        string? channel,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery("/api/client/promotion/materials", ("channel", channel)),
            request: null,
            LicenseJsonContext.Default.PagedResultDtoPromotionMaterial,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PagedResultDto<PromotionMaterial>> GetPromotionMaterialsAsync(
        CancellationToken cancellationToken)
        => GetPromotionMaterialsAsync(channel: null, cancellationToken);

    /// <summary>
    /// The header key is taken from the request's own IdempotencyKey property.
    /// </summary>
    public Task<PartnershipApplication> SubmitPartnershipApplicationAsync(
        PartnershipApplicationRequest request,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            "/api/client/partnership/applications",
            request,
            LicenseJsonContext.Default.PartnershipApplicationRequest,
            LicenseJsonContext.Default.PartnershipApplication,
            cancellationToken,
            idempotencyKey: request.IdempotencyKey,
            requiresAuthentication: true);

    public Task<PartnershipApplication> SubmitPartnershipApplicationAsync(
        string resourceType,
        string resourceScale,
        string promotionExperience,
        int? expectedMonthlyReferrals,
        string contactName,
        string contactInformation,
        string? idempotencyKey,
        CancellationToken cancellationToken)
        => SubmitPartnershipApplicationAsync(
            new PartnershipApplicationRequest(
                resourceType,
                resourceScale,
                promotionExperience,
                expectedMonthlyReferrals,
                contactName,
                contactInformation,
                idempotencyKey),
            cancellationToken);

    public Task<PartnershipApplication> GetPartnershipApplicationAsync(
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/client/partnership/application",
            request: null,
            LicenseJsonContext.Default.PartnershipApplication,
            cancellationToken,
            requiresAuthentication: true);

    /// <summary>
    /// unreadOnly is lower-cased because bool.ToString yields True or False. A null value leaves
    /// the filter out.
    /// </summary>
    public Task<PagedResultDto<PromotionMessage>> GetPromotionMessagesAsync(
        int pageIndex,
        int pageSize,
        bool? unreadOnly,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/promotion/messages",
                ("pageIndex", pageIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("pageSize", pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("unreadOnly", unreadOnly?.ToString().ToLowerInvariant())),
            request: null,
            LicenseJsonContext.Default.PagedResultDtoPromotionMessage,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PagedResultDto<PromotionMessage>> GetPromotionMessagesAsync(
        CancellationToken cancellationToken)
        => GetPromotionMessagesAsync(1, 20, unreadOnly: null, cancellationToken);

    /// <summary>
    /// When the key is not blank, it goes into both the body and the header.
    /// </summary>
    public Task MarkPromotionMessageReadAsync(
        Guid messageId,
        string? idempotencyKey,
        CancellationToken cancellationToken)
        => SendWithoutResponseAsync(
            HttpMethod.Post,
            $"/api/client/promotion/messages/{messageId:D}/read",
            new MarkPromotionMessageReadRequest(idempotencyKey),
            LicenseJsonContext.Default.MarkPromotionMessageReadRequest,
            cancellationToken,
            idempotencyKey: idempotencyKey,
            requiresAuthentication: true);

    public Task MarkPromotionMessageReadAsync(
        Guid messageId,
        CancellationToken cancellationToken)
        => MarkPromotionMessageReadAsync(messageId, idempotencyKey: null, cancellationToken);

    /// <summary>
    /// weekStart uses the round-trip O format, which carries its DateTimeKind: a UTC value ends in
    /// Z, a local value carries an offset, and an unspecified value has neither. A null value
    /// leaves the parameter out.
    /// </summary>
    public Task<PromotionWeeklyReport> GetPromotionWeeklyReportAsync(
        DateTime? weekStart,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            BuildQuery(
                "/api/client/promotion/weekly-report",
                ("weekStart", weekStart?.ToString("O", System.Globalization.CultureInfo.InvariantCulture))),
            request: null,
            LicenseJsonContext.Default.PromotionWeeklyReport,
            cancellationToken,
            requiresAuthentication: true);

    public Task<PromotionWeeklyReport> GetPromotionWeeklyReportAsync(
        CancellationToken cancellationToken)
        => GetPromotionWeeklyReportAsync(weekStart: null, cancellationToken);

    /// <summary>
    /// Builds the page URL from the active endpoint, so after a failover it points at the alternate
    /// server. No request is made here.
    /// </summary>
    public void OpenReferralCenter() =>
        _browserLauncher(ServerBaseUrl + "/account/referral");

    /// <summary>
    /// Served under /api/public and sent without requiring login.
    /// </summary>
    public Task<PublicAnnouncement> GetAnnouncementAsync(CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Get,
            "/api/public/content/announcement",
            request: null,
            LicenseJsonContext.Default.PublicAnnouncement,
            cancellationToken,
            requiresAuthentication: false);

    /// <summary>
    /// UseShellExecute hands the URL to the operating system, which opens it with the default
    /// handler for its scheme.
    /// </summary>
    private static void LaunchBrowser(string url) =>
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });

    /// <summary>
    /// After a successful redemption, updates the cached license figures from the returned summary.
    /// </summary>
    public async Task<LicenseSummary> RedeemCardAsync(string cardKey, CancellationToken cancellationToken)
    {
        var license = await SendAsync<RedeemCardRequest, LicenseSummary>(
            HttpMethod.Post,
            "/api/client/cards/redeem",
            new RedeemCardRequest(cardKey),
            LicenseJsonContext.Default.RedeemCardRequest,
            LicenseJsonContext.Default.LicenseSummary,
            cancellationToken);
        LicenseExpiresAt = license.ExpiresAt;
        TimedRemainingSeconds = license.TimedRemainingSeconds;
        return license;
    }

    /// <summary>
    /// Posts with no body and caches the returned license figures.
    /// </summary>
    public async Task<LicenseSummary> ClaimFreeTrialAsync(CancellationToken cancellationToken)
    {
        var license = await SendAsync<LicenseSummary>(
            HttpMethod.Post,
            "/api/client/free-trial/claim",
            request: null,
            LicenseJsonContext.Default.LicenseSummary,
            cancellationToken);
        LicenseExpiresAt = license.ExpiresAt;
        TimedRemainingSeconds = license.TimedRemainingSeconds;
        return license;
    }

    /// <summary>
    /// Defaults to useTimedLicense false and to no page details.
    /// </summary>
    public async Task<PlaybackSession> CreatePlaybackSessionAsync(
        string deviceName,
        CancellationToken cancellationToken)
        => await CreatePlaybackSessionAsync(deviceName, useTimedLicense: false, cancellationToken);

    public async Task<PlaybackSession> CreatePlaybackSessionAsync(
        string deviceName,
        bool useTimedLicense,
        CancellationToken cancellationToken)
        => await CreatePlaybackSessionAsync(
            deviceName,
            useTimedLicense,
            pageUrl: null,
            pageTitle: null,
            cancellationToken);

    /// <summary>
    /// Sends the installation id and a fixed platform value of Windows together with the device and
    /// page details. On success the new session replaces any previous one without closing it, the
    /// license figures are refreshed, and PlaybackSessionCreated fires last, after all state is
    /// set.
    /// </summary>
    public async Task<PlaybackSession> CreatePlaybackSessionAsync(
        string deviceName,
        bool useTimedLicense,
        string? pageUrl,
        string? pageTitle,
        CancellationToken cancellationToken)
    {
        var session = await SendAsync(
            HttpMethod.Post,
            "/api/client/playback/session",
            new CreatePlaybackSessionRequest(
                _installationId,
                deviceName,
                useTimedLicense,
                pageUrl,
                pageTitle,
                "Windows"),
            LicenseJsonContext.Default.CreatePlaybackSessionRequest,
            LicenseJsonContext.Default.PlaybackSession,
            cancellationToken);
        _playbackSession = session;
        LicenseExpiresAt = session.LicenseExpiresAt;
        TimedRemainingSeconds = session.TimedRemainingSeconds;
        PlaybackSessionCreated?.Invoke();
        return session;
    }

    /// <summary>
    /// Not async, so with no session the exception is thrown directly from this call instead of
    /// coming back in a faulted task. PausePlaybackAsync and ResumePlaybackAsync behave the same
    /// way.
    /// </summary>
    public Task<HeartbeatResponse> HeartbeatAsync(CancellationToken cancellationToken)
    {
        var session = _playbackSession
            ?? throw new LicenseClientException(HttpStatusCode.BadRequest, "没有有效的播放会话。");
        return HeartbeatAsync(session.SessionToken, cancellationToken);
    }

    /// <summary>
    /// Fails with the PlaybackSessionChanged code whenever the given token is not the current
    /// session. The check runs three times: before authenticating; after authenticating, because a
    /// refresh may await and ClearLocalAuthentication may drop the session; and after the response,
    /// so a reply for a replaced session never updates any state.
    /// </summary>
    public async Task<HeartbeatResponse> HeartbeatAsync(
        string sessionToken,
        CancellationToken cancellationToken)
    {
        var current = _playbackSession;
        if (current is null || !string.Equals(current.SessionToken, sessionToken, StringComparison.Ordinal))
        {
            throw new LicenseClientException(
                HttpStatusCode.BadRequest,
                "播放会话已切换或不存在。",
                "Licensing:PlaybackSessionChanged");
        }
        // Authenticates explicitly so the session can be rechecked after any refresh. SendAsync
        // authenticates again, which returns at once while the token is fresh.
        await EnsureAuthenticatedAsync(cancellationToken);
        if (!IsCurrentPlaybackSession(sessionToken))
        {
            throw new LicenseClientException(
                HttpStatusCode.BadRequest,
                "播放会话已切换或不存在。",
                "Licensing:PlaybackSessionChanged");
        }
        var response = await SendAsync(
            HttpMethod.Post,
            "/api/client/playback/heartbeat",
            new PlaybackHeartbeatRequest(sessionToken, _installationId),
            LicenseJsonContext.Default.PlaybackHeartbeatRequest,
            LicenseJsonContext.Default.HeartbeatResponse,
            cancellationToken);
        if (!IsCurrentPlaybackSession(sessionToken))
        {
            throw new LicenseClientException(
                HttpStatusCode.BadRequest,
                "播放会话已切换或不存在。",
                "Licensing:PlaybackSessionChanged");
        }
        // Copies the server's view into the stored session and the cached license properties.
        UpdatePlaybackSession(sessionToken, response);
        LicenseExpiresAt = response.LicenseExpiresAt;
        TimedRemainingSeconds = response.TimedRemainingSeconds;
        return response;
    }

    public Task<HeartbeatResponse> PausePlaybackAsync(CancellationToken cancellationToken)
    {
        var session = _playbackSession
            ?? throw new LicenseClientException(HttpStatusCode.BadRequest, "没有有效的播放会话。");
        return ChangePlaybackStateAsync("/api/client/playback/pause", session.SessionToken, cancellationToken);
    }

    public Task<HeartbeatResponse> ResumePlaybackAsync(CancellationToken cancellationToken)
    {
        var session = _playbackSession
            ?? throw new LicenseClientException(HttpStatusCode.BadRequest, "没有有效的播放会话。");
        return ChangePlaybackStateAsync("/api/client/playback/resume", session.SessionToken, cancellationToken);
    }

    /// <summary>
    /// Does nothing when there is no session.
    /// </summary>
    public Task ClosePlaybackSessionAsync(CancellationToken cancellationToken)
    {
        var session = _playbackSession;
        return session is null
            ? Task.CompletedTask
            : ClosePlaybackSessionAsync(session.SessionToken, cancellationToken);
    }

    /// <summary>
    /// Returns quietly when the token is not the current session.
    /// </summary>
    public async Task ClosePlaybackSessionAsync(
        string sessionToken,
        CancellationToken cancellationToken)
    {
        var current = _playbackSession;
        if (current is null || !string.Equals(current.SessionToken, sessionToken, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            await SendWithoutResponseAsync(
                HttpMethod.Post,
                "/api/client/playback/close",
                new PlaybackHeartbeatRequest(sessionToken, _installationId),
                LicenseJsonContext.Default.PlaybackHeartbeatRequest,
                cancellationToken);
        }
        finally
        {
            // The local session is dropped even if the close request fails or is cancelled. It is
            // dropped only if it is still the session being closed, so a session created in the
            // meantime survives.
            if (IsCurrentPlaybackSession(sessionToken))
            {
                _playbackSession = null;
            }
        }
    }

    /// <summary>
    /// Shared by pause and resume: the same before-and-after session checks as HeartbeatAsync,
    /// after which the response updates the session and the license figures.
    /// </summary>
    private async Task<HeartbeatResponse> ChangePlaybackStateAsync(
        string path,
        string sessionToken,
        CancellationToken cancellationToken)
    {
        if (!IsCurrentPlaybackSession(sessionToken))
        {
            throw new LicenseClientException(
                HttpStatusCode.BadRequest,
                "播放会话已切换或不存在。",
                "Licensing:PlaybackSessionChanged");
        }
        await EnsureAuthenticatedAsync(cancellationToken);
        var response = await SendAsync(
            HttpMethod.Post,
            path,
            new PlaybackHeartbeatRequest(sessionToken, _installationId),
            LicenseJsonContext.Default.PlaybackHeartbeatRequest,
            LicenseJsonContext.Default.HeartbeatResponse,
            cancellationToken);
        if (!IsCurrentPlaybackSession(sessionToken))
        {
            throw new LicenseClientException(
                HttpStatusCode.BadRequest,
                "播放会话已切换或不存在。",
                "Licensing:PlaybackSessionChanged");
        }
        UpdatePlaybackSession(sessionToken, response);
        LicenseExpiresAt = response.LicenseExpiresAt;
        TimedRemainingSeconds = response.TimedRemainingSeconds;
        return response;
    }

    /// <summary>
    /// Builds a new record holding the response's expiries, billing mode, remaining seconds and
    /// status, and keeps the token and all other fields. The update is skipped when the token is no
    /// longer current.
    /// </summary>
    private void UpdatePlaybackSession(string sessionToken, HeartbeatResponse response)
    {
        var session = _playbackSession;
        if (session is null || !string.Equals(session.SessionToken, sessionToken, StringComparison.Ordinal))
        {
            return;
        }

        _playbackSession = session with
        {
            SessionExpiresAt = response.SessionExpiresAt,
            LicenseExpiresAt = response.LicenseExpiresAt,
            BillingMode = response.BillingMode,
            TimedRemainingSeconds = response.TimedRemainingSeconds,
            Status = response.Status
        };
    }

    /// <summary>
    /// Sends the stored refresh token in the body when one exists; with none, it posts a logout
    /// with no body. Local authentication is cleared in finally, so a failed or cancelled request
    /// still signs out locally while its exception propagates.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        string? refreshToken = _secretStore.Read(RefreshTokenName);
        try
        {
            if (refreshToken is null)
            {
                await SendWithoutResponseAsync(
                    HttpMethod.Post,
                    "/api/client/auth/logout",
                    request: null,
                    requestType: null,
                    cancellationToken,
                    requiresAuthentication: false);
                return;
            }

            await SendWithoutResponseAsync(
                HttpMethod.Post,
                "/api/client/auth/logout",
                new RefreshRequest(refreshToken),
                LicenseJsonContext.Default.RefreshRequest,
                cancellationToken,
                requiresAuthentication: false);
        }
        finally
        {
            ClearLocalAuthentication();
        }
    }

    /// <summary>
    /// Deletes the three token entries from the store but keeps the installation id. Resets the
    /// in-memory tokens, license figures, session and user. The server is not contacted, and no
    /// close request is sent for the session.
    /// </summary>
    public void ClearLocalAuthentication()
    {
        ThrowIfDisposed();
        _secretStore.Delete(AccessTokenName);
        _secretStore.Delete(AccessTokenExpiresAtName);
        _secretStore.Delete(RefreshTokenName);
        lock (_tokenSync)
        {
            _accessToken = null;
            _accessTokenExpiresAt = default;
        }
        LicenseExpiresAt = null;
        TimedRemainingSeconds = 0;
        _playbackSession = null;
        CurrentUser = null;
    }

    /// <summary>
    /// Ignores a stored token whose expiry is missing, unparsable, or within a minute of now,
    /// leaving the fields at their defaults. RoundtripKind restores the DateTimeKind written by the
    /// O format.
    /// </summary>
    private void LoadPersistedTokens()
    {
        lock (_tokenSync)
        {
            var storedAccess = _secretStore.Read(AccessTokenName);
            var storedExpires = _secretStore.Read(AccessTokenExpiresAtName);
            if (!string.IsNullOrWhiteSpace(storedAccess) &&
                DateTime.TryParse(storedExpires, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expires) &&
                expires > DateTime.UtcNow.AddMinutes(1))
            {
                _accessToken = storedAccess;
                _accessTokenExpiresAt = expires;
            }
        }
    }

    /// <summary>
    /// A second call does nothing. Tokens and the installation id stay in the store. Only
    /// EnsureAuthenticatedAsync, LogoutAsync and ClearLocalAuthentication check the disposed flag.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _authenticationLock.Dispose();
        _endpointSelectionLock.Dispose();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Unauthenticated post; on success the token pair is stored in memory and on disk.
    /// </summary>
    private async Task LoginWithPasswordAsync(
        string userName,
        string password,
        CancellationToken cancellationToken)
    {
        var token = await PostAsync<LoginRequest, TokenPair>(
            "/api/client/auth/login",
            new LoginRequest(userName, password),
            LicenseJsonContext.Default.LoginRequest,
            LicenseJsonContext.Default.TokenPair,
            cancellationToken,
            requiresAuthentication: false);
        SetTokenPair(token);
    }

    private async Task RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var token = await PostAsync<RefreshRequest, TokenPair>(
            "/api/client/auth/refresh",
            new RefreshRequest(refreshToken),
            LicenseJsonContext.Default.RefreshRequest,
            LicenseJsonContext.Default.TokenPair,
            cancellationToken,
            requiresAuthentication: false);
        SetTokenPair(token);
    }

    /// <summary>
    /// Memory is updated under the lock first, so requests created from now on carry the new token.
    /// The expiry is then persisted in O format, which LoadPersistedTokens parses back.
    /// </summary>
    private void SetTokenPair(TokenPair token)
    {
        lock (_tokenSync)
        {
            _accessToken = token.AccessToken;
            _accessTokenExpiresAt = token.AccessTokenExpiresAt;
        }
        _secretStore.Write(AccessTokenName, token.AccessToken);
        _secretStore.Write(AccessTokenExpiresAtName, token.AccessTokenExpiresAt.ToString("O"));
        _secretStore.Write(RefreshTokenName, token.RefreshToken);
    }

    /// <summary>
    /// POST shorthand for the typed send; it never adds an idempotency key.
    /// </summary>
    private async Task<TResponse> PostAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        JsonTypeInfo<TRequest> requestType,
        JsonTypeInfo<TResponse> responseType,
        CancellationToken cancellationToken,
        bool requiresAuthentication = true)
    {
        return await SendAsync(HttpMethod.Post, path, request, requestType, responseType, cancellationToken, requiresAuthentication: requiresAuthentication);
    }

    /// <summary>
    /// Untyped path: the request body is null, or GetTypeInfo resolves its metadata from the
    /// run-time type. Any type that GetTypeInfo does not list throws InvalidOperationException
    /// after authentication and before the HTTP request.
    /// </summary>
    private async Task<TResponse> SendAsync<TResponse>(
        HttpMethod method,
        string path,
        object? request,
        JsonTypeInfo<TResponse> responseType,
        CancellationToken cancellationToken,
        string? idempotencyKey = null,
        bool requiresAuthentication = true)
    {
        if (requiresAuthentication)
        {
            await EnsureAuthenticatedAsync(cancellationToken);
        }
        using var response = await SendHttpAsync(
            method,
            path,
            request,
            request is null ? null : GetTypeInfo(request),
            idempotencyKey,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        // A JSON null body becomes a LicenseClientException carrying the success status. An empty
        // or malformed body makes the deserializer throw JsonException instead.
        return JsonSerializer.Deserialize(payload, responseType)
            ?? throw new LicenseClientException(response.StatusCode, "服务器返回了空响应。");
    }

    /// <summary>
    /// For calls whose response body is ignored; only a success status is checked.
    /// </summary>
    private async Task SendWithoutResponseAsync(
        HttpMethod method,
        string path,
        object? request,
        JsonTypeInfo? requestType,
        CancellationToken cancellationToken,
        string? idempotencyKey = null,
        bool requiresAuthentication = true)
    {
        if (requiresAuthentication)
        {
            await EnsureAuthenticatedAsync(cancellationToken);
        }
        // The response is disposed unread after the status check.
        using var response = await SendHttpAsync(method, path, request, requestType, idempotencyKey, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Typed variant: the request metadata is passed in explicitly instead of being looked up from
    /// the run-time type.
    /// </summary>
    private async Task<TResponse> SendAsync<TRequest, TResponse>(
        HttpMethod method,
        string path,
        TRequest request,
        JsonTypeInfo<TRequest> requestType,
        JsonTypeInfo<TResponse> responseType,
        CancellationToken cancellationToken,
        string? idempotencyKey = null,
        bool requiresAuthentication = true)
    {
        if (requiresAuthentication)
        {
            await EnsureAuthenticatedAsync(cancellationToken);
        }
        using var response = await SendHttpAsync(
            method,
            path,
            request,
            requestType,
            idempotencyKey,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize(payload, responseType)
            ?? throw new LicenseClientException(response.StatusCode, "服务器返回了空响应。");
    }

    /// <summary>
    /// Joins the active base URL, which has no trailing slash, to a path that starts with a slash.
    /// The bearer header is added whenever a token is held, even for calls marked as not requiring
    /// authentication.
    /// </summary>
    private HttpRequestMessage CreateRequest(
        HttpMethod method,
        string path,
        object? request,
        JsonTypeInfo? requestType,
        string? idempotencyKey = null)
    {
        var message = new HttpRequestMessage(method, ServerBaseUrl + path);
        string? accessToken;
        lock (_tokenSync)
        {
            accessToken = _accessToken;
        }
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            // TryAddWithoutValidation sends the key as given, without parsing the header value.
            message.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        }
        if (request is not null && requestType is not null)
        {
            // Serialized with source-generated metadata; StringContent sets application/json with
            // a UTF-8 charset.
            var json = JsonSerializer.Serialize(request, requestType);
            message.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        }

        return message;
    }

    /// <summary>
    /// Runs one request with failover. Example with endpoints A and B, A active: a GET answered
    /// with 503 is disposed, B is probed, and if B is healthy the GET is repeated there. A POST
    /// that times out also probes and makes B active for later calls, but the POST is rethrown
    /// rather than repeated.
    /// </summary>
    private async Task<HttpResponseMessage> SendHttpAsync(
        HttpMethod method,
        string path,
        object? request,
        JsonTypeInfo? requestType,
        string? idempotencyKey,
        CancellationToken cancellationToken)
    {
        await EnsureEndpointSelectedAsync(cancellationToken);
        // The index is captured before sending, so the alternate search starts after the endpoint
        // that actually failed, even if another request switched endpoints meanwhile.
        var endpointBeforeRequest = _activeEndpointIndex;
        try
        {
            var response = await SendHttpAttemptAsync(
                method,
                path,
                request,
                requestType,
                idempotencyKey,
                cancellationToken);
            // Only GET responses with 502, 503 or 504 trigger failover. Other methods get these
            // statuses back, and EnsureSuccessAsync turns them into LicenseClientException.
            if (method == HttpMethod.Get && IsTransientEndpointStatus(response.StatusCode))
            {
                response.Dispose();
                if (await TrySelectAlternateEndpointAsync(endpointBeforeRequest, cancellationToken))
                {
                    return await SendHttpAttemptAsync(
                        method,
                        path,
                        request,
                        requestType,
                        idempotencyKey,
                        cancellationToken);
                }

                // This throw and the retry above sit inside the try, so the catch below handles
                // them too: it probes again from the same index and, for a GET, makes one more
                // attempt, for at most three attempts in all. With a single endpoint the caller
                // receives HttpRequestException rather than LicenseClientException.
                throw new HttpRequestException("The license server returned a transient gateway error and no alternate endpoint is available.");
            }
            return response;
        }
        catch (Exception exception) when (IsEndpointFailure(exception, cancellationToken))
        {
            var hasAlternateEndpoint = await TrySelectAlternateEndpointAsync(endpointBeforeRequest, cancellationToken);
            // Only GET and HEAD are repeated. An alternate found by the probe stays active for
            // later requests either way.
            if ((method != HttpMethod.Get && method != HttpMethod.Head) || !hasAlternateEndpoint)
            {
                throw;
            }
            return await SendHttpAttemptAsync(
                method,
                path,
                request,
                requestType,
                idempotencyKey,
                cancellationToken);
        }
    }

    /// <summary>
    /// The request message is disposed after sending, while the response is returned undisposed for
    /// the caller to dispose.
    /// </summary>
    private async Task<HttpResponseMessage> SendHttpAttemptAsync(
        HttpMethod method,
        string path,
        object? request,
        JsonTypeInfo? requestType,
        string? idempotencyKey,
        CancellationToken cancellationToken)
    {
        using var message = CreateRequest(method, path, request, requestType, idempotencyKey);
        return await SendAndDetachResponseAsync(message, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAndDetachResponseAsync(
        HttpRequestMessage message,
        CancellationToken cancellationToken) => await _httpClient.SendAsync(message, cancellationToken);

    /// <summary>
    /// Runs the startup probe once per client, unless the probe is cancelled or fails with an error
    /// that IsEndpointFailure rejects; then the flag stays false and the next request probes again.
    /// Endpoints are tried in order, and the first that returns a success status on /health becomes
    /// active.
    /// </summary>
    private async Task EnsureEndpointSelectedAsync(CancellationToken cancellationToken)
    {
        if (_serverBaseUrls.Length == 1 || _endpointSelectionCompleted)
        {
            return;
        }

        await _endpointSelectionLock.WaitAsync(cancellationToken);
        try
        {
            // Rechecked under the lock, so a caller that waited while another caller finished
            // probing returns without probing again.
            if (_endpointSelectionCompleted)
            {
                return;
            }

            for (var index = 0; index < _serverBaseUrls.Length; index++)
            {
                try
                {
                    using var request = new HttpRequestMessage(
                        HttpMethod.Get,
                        _serverBaseUrls[index] + "/health");
                    using var response = await _httpClient.SendAsync(request, cancellationToken);
                    // Any success status counts as healthy. A non-success answer moves on to the
                    // next endpoint, just as a network failure does.
                    if (response.IsSuccessStatusCode)
                    {
                        _activeEndpointIndex = index;
                        _endpointSelectionCompleted = true;
                        return;
                    }
                }
                catch (Exception exception) when (IsEndpointFailure(exception, cancellationToken))
                {
                    // Try the next configured endpoint.
                }
            }

            // Marked complete even when every probe failed. Requests then go to index 0, and only
            // a later failure triggers another probe.
            _endpointSelectionCompleted = true;
        }
        finally
        {
            _endpointSelectionLock.Release();
        }
    }

    /// <summary>
    /// Probes the other endpoints in ring order after the failed one, never the failed one itself.
    /// Example: with three endpoints and a failure on index 1, it probes index 2 and then 0.
    /// Returns false with the active index unchanged when only one endpoint is configured or when
    /// none respond.
    /// </summary>
    private async Task<bool> TrySelectAlternateEndpointAsync(
        int failedEndpointIndex,
        CancellationToken cancellationToken)
    {
        if (_serverBaseUrls.Length == 1)
        {
            return false;
        }

        await _endpointSelectionLock.WaitAsync(cancellationToken);
        try
        {
            for (var offset = 1; offset < _serverBaseUrls.Length; offset++)
            {
                var index = (failedEndpointIndex + offset) % _serverBaseUrls.Length;
                try
                {
                    using var request = new HttpRequestMessage(
                        HttpMethod.Get,
                        _serverBaseUrls[index] + "/health");
                    using var response = await _httpClient.SendAsync(request, cancellationToken);
                    if (response.IsSuccessStatusCode)
                    {
                        _activeEndpointIndex = index;
                        _endpointSelectionCompleted = true;
                        return true;
                    }
                }
                catch (Exception exception) when (IsEndpointFailure(exception, cancellationToken))
                {
                    // Try the remaining configured endpoints.
                }
            }
        }
        finally
        {
            _endpointSelectionLock.Release();
        }

        return false;
    }

    /// <summary>
    /// Turns a non-success response into LicenseClientException. The body is parsed first as an
    /// envelope holding an error object, then as a bare error object; if neither parses, the
    /// generic message stays. A retry time in the body takes precedence. Otherwise a Retry-After
    /// delta is added to the current UTC time (120 seconds gives now plus two minutes), or an
    /// absolute Retry-After date is converted to UTC.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        var message = "授权服务器请求失败。";
        string? code = null;
        DateTime? retryAfter = null;
        try
        {
            var envelope = JsonSerializer.Deserialize(payload, LicenseJsonContext.Default.ApiErrorEnvelope);
            if (envelope?.Error is not null)
            {
                code = envelope.Error.Code;
                message = envelope.Error.Message;
                retryAfter = envelope.Error.RetryAfter;
            }
            else
            {
                // Reached when the envelope parses but has no error object, or when the body is
                // JSON null.
                var fallback = JsonSerializer.Deserialize(payload, LicenseJsonContext.Default.ApiError);
                if (fallback is not null)
                {
                    code = fallback.Code;
                    message = fallback.Message;
                    retryAfter = fallback.RetryAfter;
                }
            }
        }
        catch (JsonException)
        {
            // Keep the generic message.
        }

        if (retryAfter is null && response.Headers.RetryAfter?.Delta is { } delta)
        {
            retryAfter = DateTime.UtcNow + delta;
        }
        else if (retryAfter is null && response.Headers.RetryAfter?.Date is { } date)
        {
            retryAfter = date.UtcDateTime;
        }

        throw new LicenseClientException(response.StatusCode, message, code, retryAfter);
    }

    /// <summary>
    /// Reuses a stored id so it stays stable across runs. Otherwise 16 random bytes become 32
    /// uppercase hex characters, which are persisted.
    /// </summary>
    private string LoadOrCreateInstallationId()
    {
        var existing = _secretStore.Read(InstallationIdName);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var installationId = Convert.ToHexString(bytes);
        _secretStore.Write(InstallationIdName, installationId);
        return installationId;
    }

    /// <summary>
    /// Accepts the host name localhost in any letter case, or a literal IP address in the loopback
    /// range.
    /// </summary>
    private static bool IsLoopback(Uri uri) =>
        string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address));

    /// <summary>
    /// Each URL is stripped of trailing slashes and given one back before parsing, then stored
    /// without it. Only HTTPS is allowed, except that loopback hosts may use another scheme.
    /// Duplicates are compared ignoring case, and the first occurrence is kept, so the primary
    /// keeps index 0. An empty list throws.
    /// </summary>
    private static string[] NormalizeServerBaseUrls(
        IEnumerable<string> urls,
        string parameterName)
    {
        var normalized = new List<string>();
        foreach (var url in urls)
        {
            // An unparsable or relative URL throws the same HTTPS error as a non-HTTPS one.
            if (!Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out var uri) ||
                (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                 !IsLoopback(uri)))
            {
                throw new ArgumentException(
                    "The license server must use HTTPS.",
                    parameterName);
            }

            // Uri.ToString lower-cases the scheme and host, and the trailing slash is then removed
            // before the duplicate check.
            var endpoint = uri.ToString().TrimEnd('/');
            if (!normalized.Contains(endpoint, StringComparer.OrdinalIgnoreCase))
            {
                normalized.Add(endpoint);
            }
        }

        if (normalized.Count == 0)
        {
            throw new ArgumentException(
                "At least one license server endpoint is required.",
                parameterName);
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Caller cancellation never counts as an endpoint failure, so it propagates without failover.
    /// A TaskCanceledException without caller cancellation is how the HttpClient timeout shows up.
    /// </summary>
    private static bool IsEndpointFailure(
        Exception exception,
        CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested &&
        (exception is HttpRequestException ||
         exception is TimeoutException ||
         exception is TaskCanceledException);

    /// <summary>
    /// A 500 or any other server error is not treated as transient here.
    /// </summary>
    private static bool IsTransientEndpointStatus(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// Ordinal comparison of the given token with the stored session's token; false when there is
    /// no session.
    /// </summary>
    private bool IsCurrentPlaybackSession(string sessionToken) =>
        _playbackSession is not null &&
        string.Equals(_playbackSession.SessionToken, sessionToken, StringComparison.Ordinal);

    /// <summary>
    /// Maps the run-time type of a request object to its source-generated metadata for the untyped
    /// send path. Types not listed throw InvalidOperationException.
    /// </summary>
    private static JsonTypeInfo GetTypeInfo(object request) => request switch
    {
        RefreshRequest => LicenseJsonContext.Default.RefreshRequest,
        PlaybackHeartbeatRequest => LicenseJsonContext.Default.PlaybackHeartbeatRequest,
        PlaybackFailureReport => LicenseJsonContext.Default.PlaybackFailureReport,
        SubmitRealNameRequest => LicenseJsonContext.Default.SubmitRealNameRequest,
        CreateWithdrawalRequest => LicenseJsonContext.Default.CreateWithdrawalRequest,
        PartnershipApplicationRequest =>
            LicenseJsonContext.Default.PartnershipApplicationRequest,
        MarkPromotionMessageReadRequest =>
            LicenseJsonContext.Default.MarkPromotionMessageReadRequest,
        CommonAddressRequest => LicenseJsonContext.Default.CommonAddressRequest,
        CreateBalanceRechargeRequest =>
            LicenseJsonContext.Default.CreateBalanceRechargeRequest,
        BalancePurchaseRequest => LicenseJsonContext.Default.BalancePurchaseRequest,
        _ => throw new InvalidOperationException("Unsupported license request type.")
    };

    /// <summary>
    /// Drops parameters whose value is null, empty or whitespace, and percent-encodes names and
    /// values. Example: (page, 2) and (status, null) give path?page=2. When no values remain, the
    /// path comes back unchanged.
    /// </summary>
    private static string BuildQuery(
        string path,
        params (string Name, string? Value)[] parameters)
    {
        var query = string.Join(
            "&",
            parameters
                .Where(parameter => !string.IsNullOrWhiteSpace(parameter.Value))
                .Select(parameter =>
                    Uri.EscapeDataString(parameter.Name) + "=" +
                    Uri.EscapeDataString(parameter.Value!)));
        return query.Length > 0 ? path + "?" + query : path;
    }

    /// <summary>
    /// Throws ObjectDisposedException naming this type once Dispose has run.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
