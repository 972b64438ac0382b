/*
 * Finds a Revit release year as the first "20xx" substring in a string. Helpers try several
 * sources in order: the running process, project fields, labelled lines of a task's source text,
 * or a task with a project fallback. Every method returns an empty string when nothing matches.
 * Matches compares two years and treats a missing year as compatible.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using RalteVio.Model;

namespace RalteVio.Services
{
    internal static class RevitYear
    {
        private static readonly Regex YearPattern = new Regex(@"20\d{2}", RegexOptions.Compiled);

        /// <summary>
        /// Unlike DetectRevitYear, the environment variable only needs to contain a year somewhere,
        /// and failure gives an empty string instead of a fixed year.
        /// </summary>
        public static string Current()
        {
            try
            {
                string year;
                if (TryParse(Environment.GetEnvironmentVariable("RALTEVIO_CURRENT_REVIT_VERSION"), out year))
                {
                    return year;
                }
                if (TryParse(Process.GetCurrentProcess().MainModule?.FileVersionInfo?.ProductVersion ?? "", out year))
                {
                    return year;
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Returns the year from the first value that contains one, in argument order. A null array
        /// or no match gives empty.
        /// </summary>
        public static string From(params string[] values)
        {
            if (values == null)
            {
                return "";
            }
            foreach (var value in values)
            {
                string year;
                if (TryParse(value, out year))
                {
                    return year;
                }
            }
            return "";
        }

        public static string FromProject(TaskProjectOption project)
        {
            if (project == null)
            {
                return "";
            }
            // RevitVersion is checked before SoftwareComplex.
            return From(project.RevitVersion, project.SoftwareComplex);
        }

        public static string FromSourceData(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return "";
            }
            // Only lines starting with one of the four fixed labels are searched, so a year
            // elsewhere in the text is ignored. The first labelled line that holds a year wins.
            foreach (var rawLine in source.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var line = (rawLine ?? "").Trim();
                if (!line.StartsWith("Источник:", StringComparison.CurrentCultureIgnoreCase)
                    && !line.StartsWith("Программный комплекс:", StringComparison.CurrentCultureIgnoreCase)
                    && !line.StartsWith("Версия Revit:", StringComparison.CurrentCultureIgnoreCase)
                    && !line.StartsWith("ZALLAVEL.BIM / Revit", StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                string year;
                if (TryParse(line, out year))
                {
                    return year;
                }
            }
            return "";
        }

        public static string FromTask(TaskStatusItem task, TaskProjectOption project)
        {
            // Project data takes precedence. A null task reaches FromSourceData as null and yields
            // empty.
            var projectYear = FromProject(project);
            if (!string.IsNullOrWhiteSpace(projectYear))
            {
                return projectYear;
            }
            return FromSourceData(task?.SourceData);
        }

        public static bool TryParse(string value, out string year)
        {
            year = "";
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            // The match is not anchored: "Revit 2024.1" gives "2024", and "120235" gives "2023".
            var match = YearPattern.Match(value);
            if (!match.Success)
            {
                return false;
            }
            year = match.Value;
            return true;
        }

        /// <summary>
        /// Returns true when either side lacks a year, so an unknown version never blocks a match.
        /// Only two different years give false, for example "2023" against "Revit 2024".
        /// </summary>
        public static bool Matches(string left, string right)
        {
            string leftYear;
            string rightYear;
            if (!TryParse(left, out leftYear) || !TryParse(right, out rightYear))
            {
                return true;
            }
            return string.Equals(leftYear, rightYear, StringComparison.Ordinal);
        }
    }
}
