/*
 * Rebuilds the per-year Revit manifest for the export processor when the manifest is missing or
 * names an assembly that does not exist. TryRepair wraps Repair and discards every exception, so
 * callers never see a failure. If the processor DLL is absent, Repair deletes the manifest. A
 * manifest whose Assembly path exists is left untouched. Otherwise Repair copies the DLL to a name
 * carrying a SHA-256 prefix, writes a manifest pointing at that copy, and deletes the other hashed
 * copies in the same folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RalteVio.Loader
{
    internal static class ExportProcessorAddinRepair
    {
        /// <summary>
        /// This is the best-effort entry point. Any exception from Repair, including IO and hashing
        /// failures, is swallowed, so a partial state can remain, for example a hashed copy that
        /// was made without its manifest being written.
        /// </summary>
        internal static void TryRepair(string pluginDirectory, string revitVersion)
        {
            try
            {
                Repair(pluginDirectory, revitVersion);
            }
            catch
            {
            }
        }

        private static void Repair(string pluginDirectory, string revitVersion)
        {
            // Blank inputs change nothing, because the year is needed to build both the manifest
            // folder under %AppData% and the DLL path.
            if (string.IsNullOrWhiteSpace(pluginDirectory) || string.IsNullOrWhiteSpace(revitVersion))
            {
                return;
            }

            var revitAddinsRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", revitVersion);
            var addinPath = Path.Combine(revitAddinsRoot, "ZALLAVEL Export Processor.addin");
            var sourceDll = Path.Combine(
                pluginDirectory,
                "ExternalTools",
                "ModelExportProcessor",
                revitVersion,
                "ObsaNia.dll");

            if (!File.Exists(sourceDll))
            {
                // With no processor DLL for this year, the manifest is removed so Revit is not
                // pointed at a missing assembly. An absent manifest makes TryDelete a no-op.
                TryDelete(addinPath);
                return;
            }

            // Only broken or absent manifests are rewritten. A manifest naming any existing file,
            // even an older hashed copy, is kept as it is.
            if (AddinPointsToExistingAssembly(addinPath))
            {
                return;
            }

            // Keep a versioned copy next to the snapshot so Revit can still bind
            // after the main plugin directory is atomically replaced on update.
            var hash = HashPrefix(sourceDll);
            var hashedPath = Path.Combine(Path.GetDirectoryName(sourceDll) ?? pluginDirectory,
                "ObsaNia." + hash + ".dll");
            // The same content always gives the same hashed name, so an existing copy is reused.
            // If copying fails, the manifest names the unhashed DLL instead.
            if (!File.Exists(hashedPath))
            {
                try
                {
                    File.Copy(sourceDll, hashedPath, overwrite: false);
                }
                catch
                {
                    hashedPath = sourceDll;
                }
            }

            Directory.CreateDirectory(revitAddinsRoot);
            var addinXml =
                "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?>" + Environment.NewLine +
                "<RevitAddIns>" + Environment.NewLine +
                "  <AddIn Type=\"Application\">" + Environment.NewLine +
                "    <Name>ZALLAVEL BIM Export Processor</Name>" + Environment.NewLine +
                "    <Assembly>" + hashedPath.Replace("&", "&amp;") + "</Assembly>" + Environment.NewLine +
                "    <AddInId>FD9378C6-843F-4804-B287-1B7544918E72</AddInId>" + Environment.NewLine +
                "    <FullClassName>ObsaNia.ExportProcessorApplication</FullClassName>" + Environment.NewLine +
                "    <VendorId>DALRIFEN</VendorId>" + Environment.NewLine +
                "    <VendorDescription>ZALLAVEL BIM</VendorDescription>" + Environment.NewLine +
                "  </AddIn>" + Environment.NewLine +
                "</RevitAddIns>" + Environment.NewLine;
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(addinPath, addinXml, new UTF8Encoding(false));
            // This runs only after the manifest names hashedPath, so the file that is kept is the
            // one the manifest uses. When hashedPath fell back to sourceDll, every hashed copy in
            // the folder becomes a deletion candidate.
            RemoveStaleHashedCopies(Path.GetDirectoryName(sourceDll), hashedPath);
        }

        private static bool AddinPointsToExistingAssembly(string addinPath)
        {
            if (!File.Exists(addinPath))
            {
                return false;
            }
            // The first <Assembly> element is matched case-insensitively, and only the text up to
            // the next '<' is captured.
            var match = Regex.Match(File.ReadAllText(addinPath), "<Assembly>([^<]+)</Assembly>", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }
            var assembly = match.Groups[1].Value.Trim().Replace("&amp;", "&");
            // Only a non-empty value that File.Exists accepts counts. No resolution against the
            // manifest folder is tried here.
            return assembly.Length > 0 && File.Exists(assembly);
        }

        /// <summary>
        /// The result is the first 12 lowercase hex characters of the file's SHA-256. The 32 hash
        /// bytes give 64 hex characters, and 12 of them, or 48 bits, are kept.
        /// </summary>
        private static string HashPrefix(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                var full = sb.ToString();
                return full.Substring(0, 12);
            }
        }

        /// <summary>
        /// Every other ObsaNia.*.dll in the folder is deleted, with full paths compared
        /// case-insensitively. Individual deletion failures are ignored.
        /// </summary>
        private static void RemoveStaleHashedCopies(string directory, string keepPath)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(directory, "ObsaNia.*.dll"))
            {
                if (string.Equals(file, keepPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                TryDelete(file);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
