/*
 * Declares the updater's shared enums and product identifier constants. Each CheckIntervalHours
 * value equals its hour count, so Four is 4.
 */
namespace Zallavel.Updater.Domain;

public enum TargetUpdateState
{
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    WaitingForRevit,
    Installing,
    Installed,
    Failed,
    RolledBack
}

public enum UpdateChannel { Stable, Beta, Dev }

public enum CheckIntervalHours { One = 1, Four = 4, Twelve = 12, TwentyFour = 24 }

public enum ThemePreference { System, Light, Dark }

public static class ProductIds
{
    public const string Bim = "ZALLAVEL.BIM";
    public const string Updater = "ZALLAVEL.UPDATER";
}
