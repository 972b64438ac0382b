using System;
using System.IO;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Points Revit's local-copy folder (Revit.ini ProjectPath) at the backup folder while the
    /// option is on, and gives the previous folder back when it goes off.
    /// </summary>
    internal static class LocalBackupDiskService
    {
        /// <summary>
        /// Changes settings to what was applied: the option goes off when no drive fits, and
        /// PreviousRevitProjectPath keeps the folder to give back. The warning is for the user.
        /// </summary>
        public static void Apply(RevitUiSettings settings, out string warning)
        {
            warning = null;
            var current = RevitProjectPathService.ReadProjectPath();
            if (!settings.SaveLocalCopyToAltDisk)
            {
                if (settings.PreviousRevitProjectPath != null)
                {
                    RevitProjectPathService.WriteProjectPath(settings.PreviousRevitProjectPath);
                    settings.PreviousRevitProjectPath = null;
                }
                return;
            }

            var folder = LocalBackupPathResolver.TryResolveBackupFolder();
            if (string.IsNullOrEmpty(folder))
            {
                settings.SaveLocalCopyToAltDisk = false;
                warning = "Нет подходящего диска (кроме C:). Локальные копии остаются в прежней папке.";
                return;
            }

            Directory.CreateDirectory(folder);
            if (!SamePath(current, folder))
            {
                // The folder Revit used before is remembered once, so turning the option off
                // returns to it and not to the backup folder.
                settings.PreviousRevitProjectPath = settings.PreviousRevitProjectPath ?? current ?? string.Empty;
                RevitProjectPathService.WriteProjectPath(folder);
            }
            warning = "Локальные копии будут сохраняться в папку «" + folder + "». Изменение вступит в силу после перезапуска Revit.";
        }

        internal static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
