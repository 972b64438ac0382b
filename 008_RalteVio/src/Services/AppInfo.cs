namespace RalteVio.Services;

internal static class AppInfo
{
    /// <summary>All four parts of RALTEVIO's assembly version, e.g. "1.0.20.0".</summary>
    public static string FullAssemblyVersion => typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
