using System;
using System.IO;
using System.Linq;

namespace RalteVio.Services
{
    /// <summary>
    /// Where local copies go when "Сохранять локальные копии на другой диск" is on: a folder on the
    /// first ready fixed drive other than C:.
    /// </summary>
    internal static class LocalBackupPathResolver
    {
        /// <summary>Null when no such drive exists.</summary>
        public static string TryResolveBackupFolder()
        {
            try
            {
                var drive = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Fixed && d.IsReady
                        && !d.Name.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                return drive == null ? null : Path.Combine(drive.RootDirectory.FullName, "ZALLAVEL", "Revit Local");
            }
            catch
            {
                return null;
            }
        }
    }
}
