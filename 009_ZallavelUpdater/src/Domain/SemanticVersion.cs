namespace Zallavel.Updater.Domain;

/// <summary>
/// A version of one to four numbers; a leading "v", prerelease and build tags are cut, so
/// "v3.2.1-beta+7" reads as 3.2.1.
/// </summary>
public readonly struct SemanticVersion
{
    private readonly Version _value;

    private SemanticVersion(Version value) => _value = value;

    public static bool TryParse(string? text, out SemanticVersion version)
    {
        version = default;
        var core = (text ?? string.Empty).Trim().TrimStart('v', 'V').Split('+', '-')[0];
        var parts = core.Split('.');
        var numbers = new int[4];
        if (parts.Length > 4)
            return false;
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i]))
                return false;
        }
        version = new SemanticVersion(new Version(numbers[0], numbers[1], numbers[2], numbers[3]));
        return true;
    }

    /// <summary>
    /// False when remote does not parse; a local version that does not parse counts as older.
    /// </summary>
    public static bool IsNewer(string remote, string local)
        => TryParse(remote, out var r) && (!TryParse(local, out var l) || r._value > l._value);

    /// <summary>
    /// "1.0.21.0" shows as "1.0.21"; blank shows "—"; text that is no version is shown as is.
    /// </summary>
    public static string NormalizeDisplay(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "—";
        return TryParse(text, out var v) ? v.ToMarketingString() : text.Trim();
    }

    /// <summary>Three numbers, and the fourth only when it is not 0.</summary>
    public string ToMarketingString() => _value.ToString(_value.Revision > 0 ? 4 : 3);
}
