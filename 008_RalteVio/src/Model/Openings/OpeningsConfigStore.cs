/*
 * Loads and saves the openings configuration as JSON in the plugin's user data folder through
 * DataContractJsonSerializer. Load never returns null: a missing file, unreadable JSON, an empty
 * profile list or any exception all yield OpeningsConfigRoot.CreateDefault. A loaded root has its
 * active profile id repaired before it is returned. Save overwrites the whole file and lets
 * exceptions reach the caller.
 */
using System.IO;
using RalteVio.Services;
using System.Runtime.Serialization.Json;

namespace RalteVio.Model.Openings
{
    /// <summary>Локальный профиль нанесения проёмов.</summary>
    internal static class OpeningsConfigStore
    {
        public static string FilePath => Path.Combine(PluginPaths.UserDataDirectory, "openings-config.json");

        public static OpeningsConfigRoot Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return OpeningsConfigRoot.CreateDefault();

                using (var stream = File.OpenRead(FilePath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(OpeningsConfigRoot));
                    var root = serializer.ReadObject(stream) as OpeningsConfigRoot;
                    if (root == null || root.Profiles == null || root.Profiles.Count == 0)
                        return OpeningsConfigRoot.CreateDefault();
                    // Called for its side effect of resetting an unknown ActiveProfileId to the
                    // first profile; the change is not written back until Save.
                    root.GetActiveProfile();
                    return root;
                }
            }
            catch
            {
                return OpeningsConfigRoot.CreateDefault();
            }
        }

        public static void Save(OpeningsConfigRoot root)
        {
            if (root == null)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath) ?? PluginPaths.UserDataDirectory);
            using (var stream = File.Create(FilePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(OpeningsConfigRoot));
                serializer.WriteObject(stream, root);
            }
        }
    }
}
