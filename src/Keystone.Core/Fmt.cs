namespace Keystone.Core;

public static class Fmt
{
    public static string Count(long n, string one, string? many = null)
        => n == 1 ? "1 " + one : $"{n:N0} {many ?? one + "s"}";

    public static string Duration(double seconds)
    {
        if (seconds < 60) return Count((long)Math.Round(seconds), "second", "seconds");
        if (seconds < 3600) return Count((long)Math.Round(seconds / 60), "minute", "minutes");

        var t = TimeSpan.FromSeconds(seconds);
        return $"{(int)t.TotalHours} h {t.Minutes} min";
    }

    // Seconds since Unix epoch.
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // YYYYMMDD as a single number.
    public static int Day(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;
}
