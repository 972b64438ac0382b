/*
 * Wraps an RSN model path and displays only the part after its last slash: "a/b/m.rvt" gives
 * "m.rvt".
 */
namespace WorksetReleaser.Launcher;

public sealed class HeaderRow
{
    public string Model { get; init; } = "";

    public string Display => ShortName(Model);

    private static string ShortName(string rsn)
    {
        var idx = rsn.LastIndexOf('/');
        return idx >= 0 ? rsn[(idx + 1)..] : rsn;
    }
}
