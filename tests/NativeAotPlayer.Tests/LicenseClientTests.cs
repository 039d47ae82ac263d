/*
 * Integration tests run LicenseClient against the licence server app, built in-process on a free
 * loopback port. LicenseServerFixture starts the app once per test class and captures its console
 * so tests can read the verification codes it prints. It also offers SignInAsync, which creates
 * and signs in a fresh account. Each test builds its own client over a fresh secrets folder, so
 * tokens don't carry from one test to another. Failures are checked by HTTP status and API code,
 * and by the PlaybackErrorCode the catalog maps them to.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;

namespace NativeAotPlayer.Tests;

/// <summary>The licence-server stand-in on a free loopback port, its console captured.</summary>
public sealed class LicenseServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Collects everything the server writes to its console; PrintedCode searches this text.
    /// </summary>
    private readonly StringWriter _console = new();
    private WebApplication? _server;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 gives a free port. The writer is synchronized because request handlers may write
        // to it concurrently.
        _server = LicenseServerApp.Build(["--urls", "http://127.0.0.1:0"], TextWriter.Synchronized(_console));
        await _server.StartAsync();
        // Single throws unless the server reports exactly one address; that address carries the
        // port it actually bound.
        Url = _server.Urls.Single();
    }

    /// <summary>The last verification code the stand-in printed for this address.</summary>
    public string PrintedCode(string email) =>
        Regex.Match(_console.ToString(), Regex.Escape(email) + @": (\d+)", RegexOptions.RightToLeft).Groups[1].Value;

    /// <summary>Registers a fresh account with the printed code and signs the client in.</summary>
    public async Task SignInAsync(LicenseClient client)
    {
        // An eight-hex-character random suffix keeps account names unique across tests that share
        // one server.
        var name = "u" + Guid.NewGuid().ToString("N")[..8];
        // The first call, with a null code, makes the server print a code. The second call sends
        // that code and completes the registration.
        await client.RegisterAsync(name, name + "@example.test", "secret123", null, default);
        await client.RegisterAsync(name, name + "@example.test", "secret123", PrintedCode(name + "@example.test"), default);
        await client.LoginAsync(name, "secret123", default);
    }

    public async Task DisposeAsync() => await _server!.DisposeAsync();
}

public sealed class LicenseClientTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>, IDisposable
{
    /// <summary>
    /// Per-test folder for the client's stored secrets, deleted by Dispose.
    /// </summary>
    private readonly TempDirectory _secrets = new();

    public void Dispose() => _secrets.Dispose();

    // As App.xaml.cs builds it: the first address is primary, the rest are fallbacks.
    private LicenseClient NewClient(params string[] urls) => new(urls[0], _secrets.Path, null, null, urls.Skip(1));

    private async Task<LicenseClient> SignedInClientAsync()
    {
        var client = NewClient(server.Url);
        await server.SignInAsync(client);
        return client;
    }

    /// <summary>
    /// Reduces a client exception to the PlaybackErrorCode the catalog assigns to it.
    /// </summary>
    private static PlaybackErrorCode Mapped(LicenseClientException exception) => PlaybackErrorCatalog.FromException(exception).Code;

    [Fact]
    public async Task Account_registers_with_the_printed_code_signs_in_and_out()
    {
        using var client = NewClient(server.Url);
        await client.RegisterAsync("alice", "alice@example.test", "secret123", null, default);
        // A code that was not printed for this address is refused and maps to
        // InvalidRegistrationCode.
        var wrongCode = await Assert.ThrowsAsync<LicenseClientException>(
            () => client.RegisterAsync("alice", "alice@example.test", "secret123", "000000", default));
        Assert.Equal(PlaybackErrorCode.InvalidRegistrationCode, Mapped(wrongCode));
        await client.RegisterAsync("alice", "alice@example.test", "secret123", server.PrintedCode("alice@example.test"), default);

        var wrongPassword = await Assert.ThrowsAsync<LicenseClientException>(() => client.LoginAsync("alice", "nope", default));
        Assert.Equal(PlaybackErrorCode.InvalidCredentials, Mapped(wrongPassword));
        await client.LoginAsync("alice", "secret123", default);
        var me = await client.GetMeAsync(default);
        Assert.Equal(("alice", "alice@example.test"), (me.UserName, me.Email));

        // After logout the client forgets the user. The server then answers 401, which the test
        // asserts on the exception's StatusCode.
        await client.LogoutAsync(default);
        Assert.Null(client.CurrentUser);
        var signedOut = await Assert.ThrowsAsync<LicenseClientException>(() => client.GetMeAsync(default));
        Assert.Equal(HttpStatusCode.Unauthorized, signedOut.StatusCode);
    }

    [Fact]
    public async Task Licence_query_says_no_licence_and_playback_session_is_refused()
    {
        using var client = await SignedInClientAsync();

        var license = await client.GetLicenseAsync(default);
        Assert.False(license.IsValid);
        // With no valid licence the client keeps LicenseExpiresAt null.
        Assert.Null(client.LicenseExpiresAt);

        var refused = await Assert.ThrowsAsync<LicenseClientException>(
            () => client.CreatePlaybackSessionAsync("PC", useTimedLicense: true, default));
        Assert.Equal((HttpStatusCode.Forbidden, "Licensing:LicenseRequired"), (refused.StatusCode, refused.ApiCode));
        // A 403 whose code the catalog does not name reads as the licence service's refusal.
        Assert.Equal(PlaybackErrorCode.LicenseRejected, Mapped(refused));
        // A refused session leaves the client holding no playback session.
        Assert.False(client.HasPlaybackSession);
    }

    [Fact]
    public async Task Payment_order_is_created_and_still_unpaid_when_polled()
    {
        using var client = await SignedInClientAsync();
        // Uses the first product the server lists, so the server must list at least one.
        var product = (await client.GetPaymentProductsAsync(default))[0];

        var order = await client.CreatePaymentOrderAsync(product.ProductCode, null, default);
        var polled = await client.GetPaymentOrderAsync(order.OrderId, default);

        // An order polled before any payment is pending, has no paid time, and totals the
        // product's amount.
        Assert.Equal((PaymentOrderStatus.Pending, (DateTime?)null, product.Amount), (polled.Status, polled.PaidAt, polled.TotalFee));
        var purchase = await Assert.ThrowsAsync<LicenseClientException>(
            () => client.PurchaseWithBalanceAsync(product.ProductCode, null, default));
        // A freshly registered account has no balance, so buying with balance fails with this API
        // code.
        Assert.Equal("Licensing:InsufficientBalance", purchase.ApiCode);
    }

    [Fact]
    public async Task Common_addresses_are_saved_updated_deleted_and_listed()
    {
        using var client = await SignedInClientAsync();

        var first = await client.UpsertCommonAddressAsync(new CommonAddressRequest(null, "直播间一", "https://live.douyin.com/1"), default);
        var second = await client.UpsertCommonAddressAsync(new CommonAddressRequest(null, "直播间二", "https://live.douyin.com/2"), default);
        // The update also sets the platform explicitly, which the listing checks below.
        await client.UpdateCommonAddressAsync(first.Id, new CommonAddressRequest(first.Id, "改名", first.Url, "抖音"), default);
        await client.UpsertCommonAddressAsync(new CommonAddressRequest(null, "直播间三", "https://live.douyin.com/3"), default);
        await client.DeleteCommonAddressAsync(second.Id, default);

        var listed = await client.GetCommonAddressesAsync(default);
        // Expected: the first entry under its new name, then the third; the second was deleted.
        Assert.Equal(["改名", "直播间三"], listed.Select(address => address.Name));
        Assert.Equal("抖音", listed[0].Platform);
    }

    [Fact]
    public async Task Client_fails_over_from_a_dead_first_endpoint()
    {
        // Binds a free port and then stops listening, so the address exists but refuses
        // connections.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var deadUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The dead address is primary and the live server is the fallback.
        using var client = NewClient(deadUrl, server.Url);

        // A POST is never resent after a connection failure, so this succeeds only if the /health
        // probe skipped the dead endpoint.
        await client.SendPasswordResetCodeAsync("nobody@example.test", default);

        // ServerBaseUrl reflects the endpoint the client switched to.
        Assert.Equal(server.Url, client.ServerBaseUrl);
    }
}
