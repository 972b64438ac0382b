/*
 * Tests three things: the settings store, moving Revit's local copies to the backup disk and back,
 * and the daily idle-time cleanup of old local copies. Field initializers run before the
 * constructor body, so the backup folder is already resolved when the constructor sets
 * XDG_CONFIG_HOME. Every store, path read and cleanup in a test then works against the same
 * temporary roaming folder.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// The Revit settings job and the background services that read its settings. Settings and
// Revit.ini live under XDG_CONFIG_HOME, a temporary folder here; the local-copy folder is the one
// the resolver finds on this machine, removed again if a test made it.
public sealed class RevitSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-settings-").FullName;
    /// <summary>
    /// Null when the resolver finds no backup folder. The tests that need the folder then stop at
    /// their first NotNull assertion.
    /// </summary>
    private readonly string? _backup = LocalBackupPathResolver.TryResolveBackupFolder();
    private readonly bool _backupExisted;

    public RevitSettingsTests()
    {
        // Environment variables are process-wide. Each new test instance overwrites this value
        // before anything reads settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);
        Environment.SetEnvironmentVariable("RALTEVIO_CURRENT_REVIT_VERSION", "2025");
        // Recorded so that Dispose can tell a folder made during the test from one already on the
        // machine.
        _backupExisted = _backup != null && Directory.Exists(_backup);
    }

    public void Dispose()
    {
        // Only a backup folder that did not exist before the test is removed, recursively.
        if (_backup != null && !_backupExisted && Directory.Exists(_backup)) Directory.Delete(_backup, true);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The store is expected to write to this path. The test writes here directly to feed it
    /// partial and broken JSON.
    /// </summary>
    private string SettingsFile => Path.Combine(_dir, "roaming", "ZALLAVEL", "revit-ui-settings.json");

    [Fact]
    public void Store_keeps_saved_settings_and_defaults_what_a_file_lacks()
    {
        var store = new RevitUiSettingsStore();
        // With no file yet, Load returns defaults, and StampLocalCopyOnConflict is on among them.
        Assert.True(store.Load().StampLocalCopyOnConflict);

        store.Save(new RevitUiSettings { ConfirmDeleteManyElements = true, MassDeleteThreshold = 50, StampLocalCopyOnConflict = false });
        var saved = store.Load();
        Assert.True(saved.ConfirmDeleteManyElements);
        Assert.Equal(50, saved.ResolvedMassDeleteThreshold());
        Assert.False(saved.StampLocalCopyOnConflict);

        // In this partial file, missing keys take their defaults, so ProtectSheetedFloorPlans
        // stays true. A threshold of 0 and a retention of 12 both resolve to 10.
        File.WriteAllText(SettingsFile, """{"ConfirmDeleteGroupsAndAssemblies":true,"MassDeleteThreshold":0,"LocalCopyRetentionDays":12}""");
        var partial = store.Load();
        Assert.True(partial.ConfirmDeleteGroupsAndAssemblies);
        Assert.True(partial.ProtectSheetedFloorPlans);
        Assert.Equal(10, partial.ResolvedMassDeleteThreshold());
        Assert.Equal(10, partial.ResolvedLocalCopyRetentionDays());

        // Unparsable JSON gives defaults instead of an exception, so the flag set just above reads
        // false again.
        File.WriteAllText(SettingsFile, "{not json");
        Assert.False(store.Load().ConfirmDeleteGroupsAndAssemblies);
    }

    [Fact]
    public void Local_copies_go_to_the_backup_disk_and_come_back()
    {
        Assert.NotNull(_backup);
        // Seeds the project path so that Apply has a previous location to remember and later
        // restore.
        RevitProjectPathService.WriteProjectPath(Path.Combine(_dir, "Local"));
        var settings = new RevitUiSettings { SaveLocalCopyToAltDisk = true };

        // Turning the option on points the project path at the backup folder and creates that
        // folder. The warning names the new folder.
        LocalBackupDiskService.Apply(settings, out var warning);

        Assert.True(settings.SaveLocalCopyToAltDisk);
        Assert.Contains(_backup!, warning);
        Assert.True(LocalBackupDiskService.SamePath(_backup, RevitProjectPathService.ReadProjectPath()));
        Assert.True(Directory.Exists(_backup));

        // Turning the option off restores the remembered path, clears PreviousRevitProjectPath and
        // gives no warning.
        settings.SaveLocalCopyToAltDisk = false;
        LocalBackupDiskService.Apply(settings, out warning);

        Assert.Null(warning);
        Assert.True(LocalBackupDiskService.SamePath(Path.Combine(_dir, "Local"), RevitProjectPathService.ReadProjectPath()));
        Assert.Null(settings.PreviousRevitProjectPath);
    }

    [Fact]
    public void Old_local_copies_are_cleaned_once_a_day_on_idling()
    {
        Assert.NotNull(_backup);
        Directory.CreateDirectory(_backup!);
        var old = Path.Combine(_backup!, "House_user.rvt");
        var oldBackup = Directory.CreateDirectory(Path.Combine(_backup!, "House_user_backup")).FullName;
        var recent = Path.Combine(_backup!, "Tower_user.rvt");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        // Eight days back against the seven-day retention saved below makes this file and its
        // backup folder expire. The recent file keeps the current time.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
        Directory.SetLastWriteTime(oldBackup, DateTime.Now.AddDays(-8));
        new RevitUiSettingsStore().Save(new RevitUiSettings { SaveLocalCopyToAltDisk = true, LocalCopyRetentionDays = 7 });
        var ui = new UIControlledApplication(new Application("2025"));

        // The cleanup hangs off the Idling event of this application. By the time of the
        // assertions the raised event has already removed the expired items.
        LocalBackupCleanupService.Start(ui);
        ui.RaiseIdling();
        LocalBackupCleanupService.Stop();

        Assert.False(File.Exists(old));
        Assert.False(Directory.Exists(oldBackup));
        Assert.True(File.Exists(recent));
        // The run stores today's date as yyyy-MM-dd in the settings. That stored date is what
        // holds back a second run on the same day.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), new RevitUiSettingsStore().Load().LastLocalBackupCleanupDate);

        // Later the same day nothing is cleaned.
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-8));
        // Restarting the service does not reset the check. The stored date already equals today,
        // so the now-expired recent file survives.
        LocalBackupCleanupService.Start(ui);
        ui.RaiseIdling();
        LocalBackupCleanupService.Stop();
        Assert.True(File.Exists(recent));
    }
}
