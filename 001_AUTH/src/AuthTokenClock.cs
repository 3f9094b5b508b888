/*
 * Supplies the current UTC time and converts between DateTime and Unix seconds, the form in which
 * token expiry is stored.
 */
namespace AUTH;

public static class AuthTokenClock
{
    /// <summary>Lifetime of a machine token.</summary>
    public const int MachineTokenMinutes = 60;

    public static DateTime UtcNow => DateTime.UtcNow;

    public static long ToUnixSeconds(DateTime utc) => new DateTimeOffset(utc.ToUniversalTime()).ToUnixTimeSeconds();

    public static DateTime FromUnixSeconds(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
}
