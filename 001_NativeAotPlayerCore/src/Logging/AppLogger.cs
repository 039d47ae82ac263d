/*
 * Formats info and error log entries and hides URL query values. RedactUrl does this for one URL,
 * and Error does it for every http(s) URL found in an exception's text before handing the entry to
 * Write.
 */
using System.Text.RegularExpressions;

namespace NativeAotPlayer.Core.Logging;

public sealed partial class AppLogger : IDisposable
{
    public AppLogger(string? directory = null)
    {
        _ = directory;
    }

    public void Info(string message)
    {
        Write("INFO", message);
    }

    public void Error(string message, Exception? exception = null)
    {
        // Only the exception text goes through RedactUrls; the message itself is written as given.
        var details = exception is null ? message : $"{message}{Environment.NewLine}{RedactUrls(exception.ToString())}";
        Write("ERROR", details);
    }

    public string RedactUrl(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<empty>" : RedactUrlValue(value.Trim());
    }

    public void Dispose()
    {
    }

    private void Write(string level, string message)
    {
    }

    private static string RedactUrls(string value)
    {
        return HttpUrlPattern().Replace(value, static match => RedactUrlValue(match.Value));
    }

    private static string RedactUrlValue(string uri)
    {
        var queryIndex = uri.IndexOf('?');
        if (queryIndex < 0)
        {
            return uri;
        }

        var path = uri[..queryIndex];
        var query = uri[(queryIndex + 1)..];
        if (query.Length == 0)
        {
            return path;
        }

        var redactedParts = query
            .Split('&')
            .Select(RedactQueryPart);
        return path + "?" + string.Join("&", redactedParts);
    }

    /// <summary>
    /// A match stops at whitespace, a double quote, an apostrophe or an angle bracket, so a quoted
    /// URL in exception text ends before its closing quote.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s\""'<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex HttpUrlPattern();

    private static string RedactQueryPart(string part)
    {
        var equalsIndex = part.IndexOf('=');
        return equalsIndex < 0 ? part : part[..(equalsIndex + 1)] + "<redacted>";
    }
}
