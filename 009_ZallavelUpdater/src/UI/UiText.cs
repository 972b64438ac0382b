/*
 * Formatting helpers that render dates, byte sizes, time-remaining estimates and total download
 * size as Russian-language UI text.
 */
using System.Globalization;
using Zallavel.Updater.Domain;

namespace Zallavel.Updater.UI;

internal static class UiText
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static string FormatDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Tries invariant parsing first, treating the value as UTC, then the current culture; a
        // value that parses neither way is returned unchanged.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            || DateTime.TryParse(value, out date))
        {
            return date.ToString("d MMMM yyyy", Ru);
        }
        return value;
    }

    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return string.Empty;
        // Below 1 MiB it shows whole kilobytes, at least 1, so 500 bytes gives "1 КБ". Above that
        // it rounds to the nearest even megabyte on ties, so 3.5 MiB gives "4 МБ".
        if (bytes < 1024 * 1024) return Math.Max(1, bytes / 1024).ToString() + " КБ";
        return Math.Max(1, (int)Math.Round(bytes / 1_048_576.0)).ToString() + " МБ";
    }

    public static string FormatRemaining(TimeSpan elapsed, double fraction)
    {
        // Below 4 % progress or one second elapsed, the estimate is too noisy, so only a
        // placeholder is shown.
        if (fraction < 0.04 || elapsed.TotalSeconds < 1) return "Считаем время";
        // Linear extrapolation: 10 s elapsed at 0.25 gives 10 × 0.75 / 0.25 = 30 s, shown as
        // "около 30 с".
        var remaining = elapsed.TotalSeconds * (1 - fraction) / fraction;
        if (remaining < 8) return "Осталось несколько секунд";
        if (remaining < 60) return $"Осталось около {Math.Max(1, (int)Math.Round(remaining))} с";
        return $"Осталось около {Math.Max(1, (int)Math.Round(remaining / 60))} мин";
    }

    /// <summary>
    /// Сумма уникальных пакетов. Один пакет может обслуживать несколько версий
    /// платформы, поэтому суммировать по таргетам нельзя.
    /// </summary>
    public static long UniquePackageSize(UpdateManifest? manifest)
    {
        // Packages are grouped by URL, ignoring case, and only the first size in each group
        // counts; entries with a size of zero or less are dropped first.
        if (manifest?.Packages is null || manifest.Packages.Count == 0) return 0;
        return manifest.Packages.Values
            .Where(p => p.Size > 0)
            .GroupBy(p => p.Url, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First().Size)
            .DefaultIfEmpty(0)
            .Sum();
    }
}
