// Stand-in for the licence/account server, which cannot be had here. It serves only the paths
// LicenseClient calls, with Core's request and response types and the same camelCase JSON, and keeps
// everything in memory. Sign-in works (verification codes are printed to the console); every
// licence check refuses (no licence, no card, no playback session; a free trial is offered, and
// claiming it is refused); billing answers unpaid: orders and recharges stay pending until their
// 15 minutes pass, then read as expired, and the balance stays zero. Their QR address serves a
// blank placeholder image from this server, with no code in it. Nothing here grants a licence or
// marks anything paid.
// Start: dotnet run --project stubs/LicenseServer --urls http://127.0.0.1:5080
// (the app takes only https QR addresses: for the purchase dialog use --urls https://127.0.0.1:5443)
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NativeAotPlayer.Core.Licensing;

await LicenseServerApp.Build(args, Console.Out).RunAsync();

public static class LicenseServerApp
{
    // A single payment may not exceed this amount (the client splits larger plans into recharges).
    private const decimal MaxRechargeAmount = 1000m;

    /// <summary>
    /// Builds the stand-in; verification codes and analytics counts are written to console.
    /// </summary>
    public static WebApplication Build(string[] args, TextWriter console)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Request logs are kept quiet so the printed codes stand out.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            options.SerializerOptions.TypeInfoResolverChain.Insert(0, LicenseJsonContext.Default);
        });
        var app = builder.Build();

        var products = JsonSerializer.Deserialize(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "products.json")),
            LicenseJsonContext.Default.PaymentProductArray)!;
        var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var pendingRegistrations = new ConcurrentDictionary<string, SendRegistrationCodeRequest>(StringComparer.OrdinalIgnoreCase);
        var codes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var accessTokens = new ConcurrentDictionary<string, Session>();
        var refreshTokens = new ConcurrentDictionary<string, Session>();
        long analyticsEvents = 0;

        void SendCode(string purpose, string email)
        {
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            // Codes are stored with no time limit, though both send-code replies report an expiry
            // one minute ahead. A code stays valid until it is used, or until a newer code for the
            // same purpose and address replaces it.
            codes[purpose + ":" + email] = code;
            console.WriteLine($"{purpose} code for {email}: {code}");
        }

        // Removes the code only when it matches, in one step.
        bool TakeCode(string purpose, string email, string code) =>
            codes.TryRemove(KeyValuePair.Create(purpose + ":" + email, code));

        Account? FindAccount(string nameOrEmail) => accounts.Values.FirstOrDefault(account =>
            string.Equals(account.UserName, nameOrEmail, StringComparison.OrdinalIgnoreCase)
            || string.Equals(account.Email, nameOrEmail, StringComparison.OrdinalIgnoreCase));

        TokenPair Issue(Account account, Guid deviceId)
        {
            var now = DateTime.UtcNow;
            var pair = new TokenPair(NewToken(), NewToken(), now.AddHours(1), now.AddDays(30));
            accessTokens[pair.AccessToken] = new Session(account, deviceId, pair.AccessTokenExpiresAt);
            refreshTokens[pair.RefreshToken] = new Session(account, deviceId, pair.RefreshTokenExpiresAt);
            return pair;
        }

        app.MapGet("/health", () => Results.Ok());
        var qrPlaceholder = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "qr-placeholder.png"));
        app.MapGet("/payment-qr/{tradeOrderId}", (string tradeOrderId) => Results.Bytes(qrPlaceholder, "image/png"));
        app.MapGet("/api/public/content/announcement", () =>
            Results.Ok(new PublicAnnouncement(false, "", new ClientAnnouncement("", []), null)));
        app.MapPost("/api/client/analytics/events", (AnonymousAnalyticsBatchRequest batch) =>
        {
            console.WriteLine($"analytics: {Interlocked.Add(ref analyticsEvents, batch.Events.Count)} events so far");
            return Results.Ok(new AnonymousAnalyticsAcceptedDto(batch.Events.Count));
        });

        var auth = app.MapGroup("/api/client/auth");
        auth.MapPost("/register/send-code", (SendRegistrationCodeRequest request) =>
        {
            if (FindAccount(request.UserName) is not null)
                return Error(409, "Licensing:UsernameTaken", "该用户名已被使用。");
            if (FindAccount(request.Email) is not null)
                return Error(409, "Licensing:EmailTaken", "该邮箱已注册。");
            pendingRegistrations[request.Email] = request;
            SendCode("register", request.Email);
            return Results.Ok(new RegistrationCodeSent(DateTime.UtcNow.AddMinutes(1)));
        });
        auth.MapPost("/register/confirm", (ConfirmRegistrationRequest request) =>
        {
            if (!pendingRegistrations.TryGetValue(request.Email, out var pending) || !TakeCode("register", request.Email, request.Code))
                return Error(400, "Licensing:InvalidRegistrationCode", "验证码错误或已过期。");
            var account = new Account(pending.UserName, pending.Email, pending.Password);
            if (!accounts.TryAdd(account.UserName, account))
                return Error(409, "Licensing:UsernameTaken", "该用户名已被使用。");
            pendingRegistrations.TryRemove(request.Email, out _);
            return Results.Ok(account.Profile);
        });
        auth.MapPost("/password-reset/send-code", (SendPasswordResetCodeRequest request) =>
        {
            if (FindAccount(request.Email) is not null) SendCode("password-reset", request.Email);
            return Results.Ok(new PasswordResetCodeSent(DateTime.UtcNow.AddMinutes(1)));
        });
        auth.MapPost("/password-reset/confirm", (ConfirmPasswordResetRequest request) =>
        {
            if (FindAccount(request.Email) is not { } account || !TakeCode("password-reset", request.Email, request.Code))
                return Error(400, "Licensing:InvalidPasswordResetCode", "验证码错误或已过期。");
            account.Password = request.NewPassword;
            return Results.NoContent();
        });
        auth.MapPost("/login", (LoginRequest request) =>
        {
            if (FindAccount(request.UserName) is not { } account || account.Password != request.Password)
                return Error(401, "Licensing:InvalidCredentials", "用户名或密码不正确。");
            var now = DateTime.UtcNow;
            var device = new ClientDevice(Guid.NewGuid(), "Windows 客户端", "Windows", now, now, null, null, true);
            lock (account) account.Devices.Add(device);
            return Results.Ok(Issue(account, device.Id));
        });
        // Only the refresh token is used up here. The access token issued with it stays in
        // accessTokens and keeps working until its own hour runs out.
        auth.MapPost("/refresh", (RefreshRequest request) =>
            refreshTokens.TryRemove(request.RefreshToken, out var session) && session.ExpiresAt > DateTime.UtcNow
                ? Results.Ok(Issue(session.Account, session.DeviceId))
                : Error(401, "Licensing:Unauthorized", "登录状态已过期，请重新登录。"));
        auth.MapPost("/logout", (HttpContext http, RefreshRequest? request) =>
        {
            accessTokens.TryRemove(BearerToken(http), out _);
            if (request is not null) refreshTokens.TryRemove(request.RefreshToken, out _);
            return Results.NoContent();
        });

        var client = app.MapGroup("/api/client").AddEndpointFilter(async (context, next) =>
        {
            if (!accessTokens.TryGetValue(BearerToken(context.HttpContext), out var session) || session.ExpiresAt <= DateTime.UtcNow)
                return Error(401, "Licensing:Unauthorized", "请先登录。");
            context.HttpContext.Items[nameof(Session)] = session;
            return await next(context);
        });

        client.MapGet("/me", (HttpContext http) => Results.Ok(Me(http).Profile));
        client.MapPost("/password", (HttpContext http, ChangePasswordRequest request) =>
        {
            var account = Me(http);
            if (account.Password != request.CurrentPassword)
                return Error(400, "Licensing:InvalidCredentials", "当前密码不正确。");
            account.Password = request.NewPassword;
            return Results.NoContent();
        });
        client.MapGet("/devices", (HttpContext http) => Locked(Me(http), account => Results.Ok(account.Devices.ToArray())));
        client.MapPost("/devices/{id:guid}/unbind", (HttpContext http, Guid id) => Locked(Me(http), account =>
        {
            var index = account.Devices.FindIndex(device => device.Id == id);
            if (index < 0) return Error(404, "Device:NotFound", "设备不存在。");
            account.Devices[index] = account.Devices[index] with { IsBound = false };
            return Results.NoContent();
        }));

        client.MapGet("/common-addresses", (HttpContext http) => Locked(Me(http), account => Results.Ok(account.Addresses.ToArray())));
        client.MapPost("/common-addresses", (HttpContext http, CommonAddressRequest request) =>
            SaveAddress(Me(http), request, address => request.Id is { } id
                ? address.Id == id
                : string.Equals(address.Url, request.Url, StringComparison.OrdinalIgnoreCase), mayAdd: true));
        client.MapPut("/common-addresses/{id:guid}", (HttpContext http, Guid id, CommonAddressRequest request) =>
            SaveAddress(Me(http), request, address => address.Id == id, mayAdd: false));
        client.MapDelete("/common-addresses/{id:guid}", (HttpContext http, Guid id) => Locked(Me(http), account =>
            account.Addresses.RemoveAll(address => address.Id == id) > 0
                ? Results.NoContent()
                : Error(404, "CommonAddress:NotFound", "常用地址不存在。")));

        // The account holds no licence, and nothing can give it one: the offered trial's claim is refused.
        client.MapGet("/license", (HttpContext http) => Locked(Me(http), account =>
            Results.Ok(new LicenseSummary(false, null, "None", 0, account.Devices.Count(device => device.IsBound)))));
        foreach (var path in new[]
        {
            "/free-trial/claim", "/cards/redeem", "/playback/session", "/playback/heartbeat",
            "/playback/pause", "/playback/resume", "/playback/close"
        })
        {
            client.MapPost(path, () => Error(403, "Licensing:LicenseRequired", "当前账号没有有效授权。"));
        }
        client.MapPost("/playback/failure", (PlaybackFailureReport _) => Results.NoContent());
        foreach (var family in new[] { "referral", "rewards", "promotion", "partnership" })
        {
            client.Map($"/{family}/{{**rest}}", () => Error(403, "Licensing:FeatureUnavailable", "此服务器不提供推广功能。"));
        }

        // Billing: nothing is ever paid, so orders and recharges stay pending until they expire, and
        // the balance stays zero.
        client.MapGet("/payment/products", () => Results.Ok(products));
        client.MapPost("/payment/orders", (HttpContext http, CreatePaymentOrderRequest request) =>
        {
            if (products.FirstOrDefault(item => item.ProductCode == request.ProductCode) is not { Amount: { } amount } product)
                return Error(400, "Licensing:ValidationError", "商品不存在。");
            var (id, tradeOrderId, now) = NewOrder();
            var order = new PaymentOrder(id, tradeOrderId, PaymentOrderStatus.Pending, amount, product.Name,
                PaymentUrl(tradeOrderId), QrCodeUrl(http, tradeOrderId), now.AddMinutes(15), null);
            var summary = new PaymentOrderSummary(id, tradeOrderId, product.ProductCode, product.Name, amount, product.Type,
                product.DurationValue, product.DurationUnit, product.IsPermanent, request.TimedHours ?? product.TimedHours,
                PaymentOrderStatus.Pending, now, order.ExpiresAt, null);
            return Locked(Me(http), account =>
            {
                account.Orders.Add((order, summary));
                return Results.Ok(order);
            });
        });
        client.MapGet("/payment/orders/{id:guid}", (HttpContext http, Guid id) => Locked(Me(http), account =>
            account.Orders.FirstOrDefault(entry => entry.Order.OrderId == id).Order is { } order
                ? Results.Ok(order with { Status = Current(order.Status, order.ExpiresAt) })
                : Error(404, "PaymentOrder:NotFound", "订单不存在。")));
        client.MapGet("/payment/orders", (HttpContext http, int page, int pageSize, PaymentOrderStatus? status) =>
            Locked(Me(http), account =>
            {
                var all = account.Orders.Select(entry => entry.Summary with { Status = Current(entry.Summary.Status, entry.Order.ExpiresAt) })
                    .Where(summary => status is null || summary.Status == status)
                    .OrderByDescending(summary => summary.CreatedAt).ToArray();
                var totalPages = (all.Length + pageSize - 1) / pageSize;
                return Results.Ok(new PaymentOrderListResult(
                    all.Skip((page - 1) * pageSize).Take(pageSize).ToArray(), page, pageSize, all.Length, totalPages, page < totalPages));
            }));

        client.MapGet("/balance", () => Results.Ok(new ClientBalance(0m, null)));
        client.MapGet("/balance/transactions", (int page, int pageSize) =>
            Results.Ok(new BalanceTransactionListResult([], page, pageSize, 0, 0, false)));
        client.MapGet("/balance/recharge-suggestion", (string productCode) =>
        {
            if (products.FirstOrDefault(item => item.ProductCode == productCode) is not { Amount: { } amount })
                return Error(400, "Licensing:ValidationError", "商品不存在。");
            // Balance is zero, so the whole price is short; it is paid in steps of at most one
            // single-payment limit.
            var steps = Enumerable.Range(0, (int)Math.Ceiling(amount / MaxRechargeAmount))
                .Select(step => Math.Min(MaxRechargeAmount, amount - step * MaxRechargeAmount)).ToArray();
            return Results.Ok(new RechargeSuggestion(productCode, amount, 0m, amount, amount <= 0m, MaxRechargeAmount, steps));
        });
        client.MapPost("/balance/recharges", (HttpContext http, CreateBalanceRechargeRequest request) =>
        {
            if (request.Amount <= 0m || request.Amount > MaxRechargeAmount)
                return Error(400, "Licensing:InvalidRechargeAmount", "充值金额无效。");
            var (id, tradeOrderId, now) = NewOrder();
            var recharge = new BalanceRechargeOrder(id, tradeOrderId, request.Amount, PaymentOrderStatus.Pending,
                PaymentUrl(tradeOrderId), QrCodeUrl(http, tradeOrderId), now.AddMinutes(15), null);
            return Locked(Me(http), account =>
            {
                account.Recharges.Add(recharge);
                return Results.Ok(recharge);
            });
        });
        client.MapGet("/balance/recharges/{id:guid}", (HttpContext http, Guid id) => Locked(Me(http), account =>
            account.Recharges.FirstOrDefault(recharge => recharge.OrderId == id) is { } recharge
                ? Results.Ok(recharge with { Status = Current(recharge.Status, recharge.ExpiresAt) })
                : Error(404, "PaymentOrder:NotFound", "充值订单不存在。")));
        client.MapPost("/balance/purchase", (BalancePurchaseRequest _) =>
            Error(400, "Licensing:InsufficientBalance", "余额不足。"));

        return app;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiErrorEnvelope(new ApiError(code, message)), statusCode: status);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    private static string BearerToken(HttpContext http) =>
        http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? header["Bearer ".Length..]
            : "";

    private static Account Me(HttpContext http) => ((Session)http.Items[nameof(Session)]!).Account;

    private static IResult Locked(Account account, Func<Account, IResult> action)
    {
        lock (account) return action(account);
    }

    private static (Guid Id, string TradeOrderId, DateTime Now) NewOrder()
    {
        var id = Guid.NewGuid();
        return (id, "STANDIN-" + id.ToString("N")[..16], DateTime.UtcNow);
    }

    // No payment provider stands behind this address: it never resolves, and nothing is ever paid.
    private static string PaymentUrl(string tradeOrderId) => $"https://payment.invalid/{tradeOrderId}";

    // The blank placeholder on this server's own address, as the client reached it.
    private static string QrCodeUrl(HttpContext http, string tradeOrderId) =>
        $"{http.Request.Scheme}://{http.Request.Host}/payment-qr/{tradeOrderId}";

    // An unpaid order or recharge expires with its payment window.
    private static PaymentOrderStatus Current(PaymentOrderStatus status, DateTime expiresAt) =>
        status == PaymentOrderStatus.Pending && expiresAt <= DateTime.UtcNow ? PaymentOrderStatus.Expired : status;

    private static IResult SaveAddress(Account account, CommonAddressRequest request, Predicate<ServerCommonAddress> match, bool mayAdd) =>
        Locked(account, _ =>
        {
            var index = account.Addresses.FindIndex(match);
            if (index < 0 && !mayAdd) return Error(404, "CommonAddress:NotFound", "常用地址不存在。");
            var now = DateTime.UtcNow;
            var saved = new ServerCommonAddress(index < 0 ? Guid.NewGuid() : account.Addresses[index].Id, request.Name, request.Url,
                request.Platform, request.Remark, index < 0 ? now : account.Addresses[index].CreatedAt, now);
            if (index < 0) account.Addresses.Add(saved);
            else account.Addresses[index] = saved;
            return Results.Ok(saved);
        });

    private sealed record Session(Account Account, Guid DeviceId, DateTime ExpiresAt);

    private sealed class Account(string userName, string email, string password)
    {
        public string UserName { get; } = userName;
        public string Email { get; } = email;
        public string Password { get; set; } = password;
        public ClientMe Profile => new(UserName, Email, IsActive: true, HasClaimedFreeTrial: false, CanClaimFreeTrial: true);
        public List<ClientDevice> Devices { get; } = [];
        public List<ServerCommonAddress> Addresses { get; } = [];
        public List<(PaymentOrder Order, PaymentOrderSummary Summary)> Orders { get; } = [];
        public List<BalanceRechargeOrder> Recharges { get; } = [];
    }
}
