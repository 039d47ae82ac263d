/*
 * Converts the current instant or a DateTime to China Standard Time and formats it as "yyyy-MM-dd
 * HH:mm:ss" text.
 */
namespace NativeAotPlayer.Core;

public static class BeijingTime
{
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");

    public static DateTimeOffset Now => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone);

    /// <summary>
    /// A null value yields the fixed placeholder text instead of a timestamp.
    /// </summary>
    public static string Format(DateTime? value) => value is { } time
        ? $"{ToBeijing(time):yyyy-MM-dd HH:mm:ss}"
        : "无到期时间";

    public static string Format(DateTime value) => $"{ToBeijing(value):yyyy-MM-dd HH:mm:ss}";

    public static DateTime ToBeijing(DateTime value)
    {
        // Unspecified kinds count as UTC, so an unspecified 08:00 becomes 16:00 here.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
        return TimeZoneInfo.ConvertTimeFromUtc(utc, Zone);
    }
}
