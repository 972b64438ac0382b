using System;
using System.Globalization;
using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RalteVio.Services
{
    /// <summary>
    /// Once a day, on the first Idling, deletes local copies in the backup folder that are older
    /// than the retention period of the Revit settings.
    /// </summary>
    internal static class LocalBackupCleanupService
    {
        private static readonly object Gate = new object();
        private static UIControlledApplication _application;

        public static void Start(UIControlledApplication application)
        {
            lock (Gate)
            {
                if (_application != null || application == null)
                {
                    return;
                }
                _application = application;
                _application.Idling += OnIdling;
            }
        }

        public static void Stop()
        {
            lock (Gate)
            {
                if (_application == null)
                {
                    return;
                }
                _application.Idling -= OnIdling;
                _application = null;
            }
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            // One pass per start: the handler is detached before the work.
            lock (Gate)
            {
                if (_application == null)
                {
                    return;
                }
                _application.Idling -= OnIdling;
            }
            try
            {
                var store = new RevitUiSettingsStore();
                var settings = store.Load();
                var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (!settings.SaveLocalCopyToAltDisk || settings.LastLocalBackupCleanupDate == today)
                {
                    return;
                }
                var folder = LocalBackupPathResolver.TryResolveBackupFolder();
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    return;
                }
                DeleteOlderThan(folder, DateTime.Now.AddDays(-settings.ResolvedLocalCopyRetentionDays()));
                settings.LastLocalBackupCleanupDate = today;
                store.Save(settings);
            }
            catch
            {
                // Уборка не должна мешать работе Revit.
            }
        }

        /// <summary>
        /// Local copies (*.rvt) and their backup folders last written before the limit; a file
        /// that is open in Revit is locked and stays.
        /// </summary>
        internal static int DeleteOlderThan(string folder, DateTime limit)
        {
            var deleted = 0;
            foreach (var file in Directory.GetFiles(folder, "*.rvt"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < limit)
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch
                {
                }
            }
            foreach (var directory in Directory.GetDirectories(folder, "*_backup"))
            {
                try
                {
                    if (Directory.GetLastWriteTime(directory) < limit)
                    {
                        Directory.Delete(directory, true);
                        deleted++;
                    }
                }
                catch
                {
                }
            }
            return deleted;
        }
    }
}
