/*
 * Holds the shared shapes a license client works with: an exception that carries the HTTP status
 * of a failed call, options naming one server base URL, fixed server addresses, and immutable
 * records for the account flows of registration, password reset, login and token refresh.
 */
namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Message goes to the base exception; ApiCode and RetryAfter stay null when the caller passes
/// neither.
/// </summary>
public sealed class LicenseClientException(System.Net.HttpStatusCode statusCode, string message, string? apiCode = null, System.DateTime? retryAfter = null) : System.Exception(message)
{
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
    public string? ApiCode { get; } = apiCode;
    public System.DateTime? RetryAfter { get; } = retryAfter;
}

public sealed record LicenseClientOptions(string ServerBaseUrl);

public static class LicenseServerEndpoints
{
    public const string Primary = "https://license-primary.example";
    public const string Alternate = "https://license-backup.example";
    /// <summary>
    /// Collection expression fixes order: Primary first, then Alternate.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Production { get; } = [Primary, Alternate];
}

public sealed record SendRegistrationCodeRequest(string UserName, string Email, string Password);
public sealed record RegisterRequest(string UserName, string Email, string Password);
public sealed record ConfirmRegistrationRequest(string Email, string Code);
public sealed record BindReferralRequest(string ReferralCode);
public sealed record RegistrationCodeSent(System.DateTime RetryAfter);
public sealed record SendPasswordResetCodeRequest(string Email);
public sealed record ConfirmPasswordResetRequest(string Email, string Code, string NewPassword);
public sealed record PasswordResetCodeSent(System.DateTime RetryAfter);
public sealed record LoginRequest(string UserName, string Password);
public sealed record RefreshRequest(string RefreshToken);
