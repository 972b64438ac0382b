/*
 * Models a task record read from JSON with snake_case member names, plus a status update payload
 * carrying a status and a block reason. Beyond the raw fields, TaskStatusItem derives display
 * strings, sort values and overdue values. It reads structured details out of the free-text
 * SourceData through ReadSourceValue, ParseElementIds and ParseUniqueIds. DueDate, UpdatedAt and
 * CreatedAt are strings interpreted by TryParseWhen, so a value it cannot parse is shown as raw
 * text or treated as missing. Derived values are recomputed on every property read; nothing is
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskStatusItem
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "assignee")]
        public string Assignee { get; set; }

        [DataMember(Name = "reviewer")]
        public string Reviewer { get; set; }

        [DataMember(Name = "author")]
        public string Author { get; set; }

        [DataMember(Name = "creator_name")]
        public string CreatorName { get; set; }

        [DataMember(Name = "project")]
        public string Project { get; set; }

        [DataMember(Name = "section")]
        public string Section { get; set; }

        [DataMember(Name = "priority")]
        public string Priority { get; set; }

        [DataMember(Name = "due_date")]
        public string DueDate { get; set; }

        [DataMember(Name = "updated_at")]
        public string UpdatedAt { get; set; }

        [DataMember(Name = "created_at")]
        public string CreatedAt { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "source_data")]
        public string SourceData { get; set; }

        [DataMember(Name = "task_type")]
        public string TaskType { get; set; }

        [DataMember(Name = "subdivision")]
        public string Subdivision { get; set; }

        /// <summary>
        /// True when SourceData contains any of three marker substrings, ignoring case. It is also
        /// true when the trimmed TaskType equals one of two Revit task-type labels under
        /// current-culture case-insensitive comparison.
        /// </summary>
        public bool IsFromPlugin
        {
            get
            {
                var source = SourceData ?? "";
                if (source.IndexOf("ZALLAVEL_REVIT_CONTEXT_V1", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                if (source.IndexOf("Источник: ZALLAVEL.BIM", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                if (source.IndexOf("ZALLAVEL.BIM / Revit", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                var type = (TaskType ?? "").Trim();
                return string.Equals(type, "Задача из Revit", StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(type, "Заявка из Revit", StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Joins the trimmed title and the id: a title ' Wall ' with id 42 gives 'Wall · #42',
        /// while a null title leaves just ' · #42'.
        /// </summary>
        public string ListLabel => (Title ?? "").Trim() + " · #" + Id;

        public string ListIdSection => "#" + Id + " · " + (string.IsNullOrWhiteSpace(Section) ? "—" : Section.Trim());

        /// <summary>
        /// FormatDueShort gives day and month or the raw text, and a blank priority becomes '—'.
        /// </summary>
        public string ListDuePriority => FormatDueShort(DueDate) + " · " + (string.IsNullOrWhiteSpace(Priority) ? "—" : Priority.Trim());

        /// <summary>
        /// Prefers UpdatedAt, then CreatedAt. A task with neither parsable gets DateTime.MinValue
        /// and so compares earlier than any dated task.
        /// </summary>
        public DateTime SortTime
        {
            get
            {
                DateTime updated;
                if (TryParseWhen(UpdatedAt, out updated)) return updated;
                DateTime created;
                if (TryParseWhen(CreatedAt, out created)) return created;
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Completed statuses and unparsable due dates are never overdue. A date-only due value
        /// parses as midnight and is compared against local DateTime.Now, so it counts as overdue
        /// from the start of that day.
        /// </summary>
        public bool IsOverdue
        {
            get
            {
                DateTime due;
                if (IsCompletedStatus(Status)) return false;
                if (!TryParseWhen(DueDate, out due)) return false;
                return due < DateTime.Now;
            }
        }

        /// <summary>
        /// Lower means more urgent. Checks run from most to least urgent on the upper-cased text,
        /// so 'Высокий' contains ВЫСОК and ranks 1, while empty or unrecognised priorities rank 4.
        /// </summary>
        public int PriorityRank
        {
            get
            {
                var p = (Priority ?? "").Trim().ToUpperInvariant();
                if (p.IndexOf("СРОЧ", StringComparison.Ordinal) >= 0 || p.IndexOf("КРИТ", StringComparison.Ordinal) >= 0) return 0;
                if (p.IndexOf("ВЫСОК", StringComparison.Ordinal) >= 0) return 1;
                if (p.IndexOf("СРЕДН", StringComparison.Ordinal) >= 0) return 2;
                if (p.IndexOf("НИЗК", StringComparison.Ordinal) >= 0) return 3;
                return 4;
            }
        }

        /// <summary>
        /// Requires an exact match after trimming and upper-casing against five completion words. A
        /// longer status that merely contains one of them is not treated as completed.
        /// </summary>
        public static bool IsCompletedStatus(string status)
        {
            var u = (status ?? "").Trim().ToUpperInvariant();
            return u == "ВЫПОЛНЕНО" || u == "ВЫПОЛНЕНА" || u == "ГОТОВО" || u == "ЗАВЕРШЕНО" || u == "ЗАВЕРШЕНА";
        }

        public string AssigneeDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Assignee)) return Assignee.Trim();
                return "не назначен";
            }
        }

        /// <summary>
        /// Reads the code from a 'Шифр проекта' or 'Шифр' line and the name from a 'Проект' line in
        /// SourceData. The code is prefixed only when the name does not already contain it: code
        /// 'K1' with name 'Block' gives 'K1 — Block', while name 'K1 Block' stays 'K1 Block'.
        /// Without a name it falls back to the Project field, then to '—'.
        /// </summary>
        public string ProjectHeading
        {
            get
            {
                var code = ReadSourceValue("Шифр проекта", "Шифр");
                var name = ReadSourceValue("Проект") ?? Project;
                if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name) && name.IndexOf(code, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return code + " — " + name;
                }
                if (!string.IsNullOrWhiteSpace(name)) return name;
                if (!string.IsNullOrWhiteSpace(Project)) return Project.Trim();
                return "—";
            }
        }

        /// <summary>
        /// Appends the level from SourceData after the section unless that level is blank or the
        /// literal 'Не указан'.
        /// </summary>
        public string SectionLevelLine
        {
            get
            {
                var section = string.IsNullOrWhiteSpace(Section) ? "—" : Section.Trim();
                var level = ReadSourceValue("Уровень");
                var left = "Раздел: " + section;
                if (!string.IsNullOrWhiteSpace(level) && level != "Не указан")
                {
                    return left + " · " + level;
                }
                return left;
            }
        }

        public string DueDisplay
        {
            get
            {
                // FormatDueFull returns the raw text when parsing fails, so only an empty or null
                // due date shows '—'.
                var full = FormatDueFull(DueDate);
                if (!string.IsNullOrWhiteSpace(full)) return full;
                return "—";
            }
        }

        public string RelatedViewName
        {
            get
            {
                return ReadSourceValue("Связанный вид Revit", "Связанный вид");
            }
        }

        /// <summary>
        /// Both lists are parsed from SourceData again on each read, and RevitElementCount and
        /// HasRevitElements read them again in turn.
        /// </summary>
        public List<long> RevitElementIds => ParseElementIds(SourceData);

        public List<string> RevitUniqueIds => ParseUniqueIds(SourceData);

        /// <summary>
        /// Takes the larger of the two counts rather than their sum: three numeric ids and two UIDs
        /// give 3.
        /// </summary>
        public int RevitElementCount => Math.Max(RevitElementIds.Count, RevitUniqueIds.Count);

        public bool HasRevitElements => RevitElementCount > 0;

        public bool HasRelatedView => !string.IsNullOrWhiteSpace(RelatedViewName) && RelatedViewName != "Не указан";

        public string StatusBadgeText => !string.IsNullOrWhiteSpace(Status) ? Status.Trim() : "—";

        public Brush StatusBadgeBackground => StatusPalette.Background(Status);

        public Brush StatusBadgeForeground => StatusPalette.Foreground(Status);

        public Brush StatusBadgeBorder => StatusPalette.Border(Status);

        /// <summary>
        /// Falls back from Assignee to Reviewer and gives an empty string when both are blank;
        /// HasCoordinator tests the same two fields.
        /// </summary>
        public string CoordinatorLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Assignee)) return Assignee.Trim();
                if (!string.IsNullOrWhiteSpace(Reviewer)) return Reviewer.Trim();
                return "";
            }
        }

        public bool HasCoordinator => !string.IsNullOrWhiteSpace(Assignee) || !string.IsNullOrWhiteSpace(Reviewer);

        /// <summary>
        /// Scans lines in order and returns the trimmed text after the first colon of the first
        /// line whose trimmed key equals any given key, ignoring case. Line order decides, not key
        /// order. Lines without a colon or starting with one are skipped, and no match gives an
        /// empty string, never null.
        /// </summary>
        private string ReadSourceValue(params string[] keys)
        {
            var source = SourceData ?? "";
            var lines = source.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var key = line.Substring(0, colon).Trim();
                foreach (var wanted in keys)
                {
                    if (string.Equals(key, wanted, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return line.Substring(colon + 1).Trim();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Only lines containing 'ID элементов' are read. Every digit run after the first colon
        /// becomes an id, kept once in first-seen order, so 'ID элементов Revit: 101, 202, 101'
        /// yields 101 and 202. Runs too long for long are skipped.
        /// </summary>
        private static List<long> ParseElementIds(string source)
        {
            var ids = new List<long>();
            var lines = (source ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                if (line.IndexOf("ID элементов Revit", StringComparison.CurrentCultureIgnoreCase) < 0
                    && line.IndexOf("ID элементов", StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    continue;
                }
                var colon = line.IndexOf(':');
                var numberPart = colon >= 0 ? line.Substring(colon + 1) : line;
                var matches = Regex.Matches(numberPart, @"\d+");
                foreach (Match match in matches)
                {
                    long value;
                    if (long.TryParse(match.Value, out value) && !ids.Contains(value)) ids.Add(value);
                }
            }
            return ids;
        }

        /// <summary>
        /// Collects the token after each case-sensitive 'UID:' up to whitespace or '|', keeping
        /// distinct values longer than eight characters. 'UID: 1a2b3c4d5e | x' gives '1a2b3c4d5e',
        /// while 'UID: 123' is dropped.
        /// </summary>
        private static List<string> ParseUniqueIds(string source)
        {
            var ids = new List<string>();
            var matches = Regex.Matches(source ?? "", @"UID:\s*([^\s|]+)");
            foreach (Match match in matches)
            {
                var uid = match.Groups[1].Value.Trim();
                if (uid.Length > 8 && !ids.Contains(uid)) ids.Add(uid);
            }
            return ids;
        }

        private static string FormatDueFull(string value)
        {
            DateTime parsed;
            if (TryParseWhen(value, out parsed))
            {
                return parsed.ToString("dd.MM.yyyy, HH:mm");
            }
            return value ?? "";
        }

        /// <summary>
        /// Day-first dotted dates are matched exactly first; invariant culture with round-trip kind
        /// follows so ISO timestamps keep their offset kind; current culture is the fallback for
        /// other locally formatted dates.
        /// </summary>
        private static bool TryParseWhen(string value, out DateTime result)
        {
            if (DateTime.TryParseExact((value ?? "").Trim(), new[] { "d.M.yyyy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss", "d.M.yyyy, H:mm", "d.M.yyyy, H:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return true;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                return true;
            if (DateTime.TryParse(value, out result))
                return true;
            result = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Gives two-digit day and month separated by a dot. Unparsable non-blank text is returned
        /// unchanged, and blank text gives '—'.
        /// </summary>
        private static string FormatDueShort(string value)
        {
            DateTime parsed;
            if (TryParseWhen(value, out parsed))
            {
                return parsed.ToString("dd.MM");
            }
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return "—";
        }
    }

    /// <summary>
    /// Payload holding a new status and a block reason, serialised under the 'status' and
    /// 'block_reason' names.
    /// </summary>
    [DataContract]
    internal sealed class TaskStatusUpdateRequest
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "block_reason")]
        public string BlockReason { get; set; }
    }
}
