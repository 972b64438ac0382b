using System.Runtime.CompilerServices;
using RalteVio.Services;

// The services read their settings from the user's folders (XDG_CONFIG_HOME here), which tests
// point at their own temporary folders: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalteVio.Tests;

/// <summary>
/// The user's folder of the whole test run. The heat-loss stores of the first commit fix their folder (HeatLossPlugin
/// under XDG_CONFIG_HOME) when their type loads, so it is set, and they are loaded, as the test assembly loads, before
/// any test points XDG_CONFIG_HOME elsewhere; the tests of those stores point it back here and clean their folder.
/// </summary>
internal static class UserFolders
{
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("raltevio-tests-").FullName;

    [ModuleInitializer]
    internal static void LoadTheStoresUnderTheRunsFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        foreach (var store in new[] { typeof(HeatLossUiSettingsService), typeof(RoomExclusionSettingsService), typeof(ExteriorWallTypeSettingsService), typeof(ElementTypeExclusionSettingsService) })
            RuntimeHelpers.RunClassConstructor(store.TypeHandle);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigHome, true);
    }
}
