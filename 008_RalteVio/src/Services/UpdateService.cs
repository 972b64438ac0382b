using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace RalteVio.Services
{
    /// <summary>
    /// Reads the manifest the ZALLAVEL updater reads, {base}/{channel}/manifest.json, with the base
    /// URL and channel taken from the updater's own settings file, so both ask one server. An
    /// unreachable server, an HTTP error or a manifest without a version throws; callers show the
    /// check as unavailable.
    /// </summary>
    public sealed class UpdateService
    {
        private const string DefaultManifestBaseUrl = "https://updates.example/downloads/updater";
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        private static string UpdaterSettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALLAVEL", "Updater", "settings.json");

        public async Task<UpdateCheckResult> CheckAsync()
        {
            var settings = ReadUpdaterSettings();
            var url = settings.BaseUrl + "/" + settings.Channel + "/manifest.json";
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var manifest = (Manifest?)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(stream);
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                throw new InvalidDataException("В manifest нет версии: " + url);

            var version = manifest.Version.Trim();
            // The release notes of the manifest are the latest version's; an older manifest may
            // carry them only in its changelog entry for that version.
            var notes = manifest.ReleaseNotes
                        ?? manifest.Changelog?.FirstOrDefault(entry => string.Equals(entry.Version?.Trim(), version, StringComparison.OrdinalIgnoreCase))?.Notes;
            return new UpdateCheckResult
            {
                IsNewer = IsNewer(version, InstalledVersion()),
                Version = version,
                ReleaseDate = manifest.ReleaseDate,
                Changes = (notes?.New ?? new List<string>()).Select(x => "Новое: " + x)
                    .Concat((notes?.Improvements ?? new List<string>()).Select(x => "Улучшения: " + x))
                    .Concat((notes?.Fixes ?? new List<string>()).Select(x => "Исправления: " + x))
                    .ToList()
            };
        }

        /// <summary>
        /// As the updater loads its settings: a missing or unreadable file, a blank URL or an
        /// unknown channel give its defaults; trailing slashes of the URL are dropped.
        /// </summary>
        private static (string BaseUrl, string Channel) ReadUpdaterSettings()
        {
            UpdaterSettings? settings = null;
            try
            {
                if (File.Exists(UpdaterSettingsPath))
                {
                    using var stream = File.OpenRead(UpdaterSettingsPath);
                    settings = (UpdaterSettings?)new DataContractJsonSerializer(typeof(UpdaterSettings)).ReadObject(stream);
                }
            }
            catch
            {
                settings = null;
            }

            var baseUrl = string.IsNullOrWhiteSpace(settings?.ManifestBaseUrl) ? DefaultManifestBaseUrl : settings!.ManifestBaseUrl!.Trim();
            var channel = (settings?.Channel ?? string.Empty).Trim().ToLowerInvariant();
            return (baseUrl.TrimEnd('/'), channel is "beta" or "dev" ? channel : "stable");
        }

        /// <summary>
        /// RALTEVIO.dll's file version, else its product version; null when the file is missing.
        /// </summary>
        private static string? InstalledVersion()
        {
            var path = PluginPaths.PluginDllPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            return ParseVersion(info.FileVersion) != null ? info.FileVersion : info.ProductVersion;
        }

        /// <summary>
        /// The updater's rule: false when remote does not parse; a local version that does not
        /// parse counts as older.
        /// </summary>
        private static bool IsNewer(string remote, string? local)
        {
            var r = ParseVersion(remote);
            var l = ParseVersion(local);
            return r != null && (l == null || r > l);
        }

        /// <summary>
        /// One to four numbers; a leading "v", prerelease and build tags are cut, so "v3.2.1-beta+7"
        /// reads as 3.2.1.0.
        /// </summary>
        private static Version? ParseVersion(string? text)
        {
            var parts = (text ?? string.Empty).Trim().TrimStart('v', 'V').Split('+', '-')[0].Split('.');
            var numbers = new int[4];
            if (parts.Length > 4) return null;
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
            }
            return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        [DataContract]
        private sealed class UpdaterSettings
        {
            [DataMember(Name = "manifestBaseUrl")] public string? ManifestBaseUrl { get; set; }
            [DataMember(Name = "channel")] public string? Channel { get; set; }
        }

        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "version")] public string? Version { get; set; }
            [DataMember(Name = "releaseDate")] public string? ReleaseDate { get; set; }
            [DataMember(Name = "releaseNotes")] public ReleaseNotes? ReleaseNotes { get; set; }
            [DataMember(Name = "changelog")] public List<ChangelogEntry>? Changelog { get; set; }
        }

        [DataContract]
        private sealed class ChangelogEntry
        {
            [DataMember(Name = "version")] public string? Version { get; set; }
            [DataMember(Name = "notes")] public ReleaseNotes? Notes { get; set; }
        }

        [DataContract]
        private sealed class ReleaseNotes
        {
            [DataMember(Name = "new")] public List<string>? New { get; set; }
            [DataMember(Name = "improvements")] public List<string>? Improvements { get; set; }
            [DataMember(Name = "fixes")] public List<string>? Fixes { get; set; }
        }
    }

    /// <summary>The latest version on the update server and how it compares with RALTEVIO.dll.</summary>
    public sealed class UpdateCheckResult
    {
        public bool IsNewer { get; set; }
        public string Version { get; set; } = string.Empty;
        public string? ReleaseDate { get; set; }
        /// <summary>The latest version's release notes, one line each: new, improvements, fixes.</summary>
        public IReadOnlyList<string> Changes { get; set; } = Array.Empty<string>();
    }
}
