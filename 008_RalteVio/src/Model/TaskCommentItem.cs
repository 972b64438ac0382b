/*
 * Represents one task comment from serialized data and builds a two-line display string from
 * author, time and text.
 */
using System;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskCommentItem
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "task_id")]
        public int TaskId { get; set; }

        [DataMember(Name = "author")]
        public string Author { get; set; }

        [DataMember(Name = "comment_type")]
        public string CommentType { get; set; }

        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "created_at")]
        public string CreatedAt { get; set; }

        public string DisplayLine
        {
            // A null Author shows as "—"; a null Text leaves the second line empty.
            get { return (Author ?? "—") + " · " + FormatWhen(CreatedAt) + Environment.NewLine + Text; }
        }

        private static string FormatWhen(string value)
        {
            DateTime parsed;
            // Parses with the current culture; text that parses is rewritten as day.month.year
            // hours:minutes, text that does not is returned unchanged, and null becomes empty.
            return DateTime.TryParse(value, out parsed)
                ? parsed.ToString("dd.MM.yyyy HH:mm")
                : (value ?? "");
        }
    }
}
