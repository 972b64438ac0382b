/*
 * Describes one file attached to a task as data-contract members with snake_case keys. Two
 * computed properties, which are not serialized, give a display name and an image check.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskAttachmentItem
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "task_id")]
        public int TaskId { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "attachment_type")]
        public string AttachmentType { get; set; }

        [DataMember(Name = "original_name")]
        public string OriginalName { get; set; }

        [DataMember(Name = "content_type")]
        public string ContentType { get; set; }

        [DataMember(Name = "file_size")]
        public long FileSize { get; set; }

        /// <summary>
        /// CreatedAt stays raw text; nothing here parses it.
        /// </summary>
        [DataMember(Name = "created_at")]
        public string CreatedAt { get; set; }

        /// <summary>Имя для показа: оригинальное имя файла.</summary>
        public string DisplayName
        {
            get
            {
                // Fallback order: OriginalName, then Title, then the literal "Файл" when both are
                // null, empty or whitespace.
                if (!string.IsNullOrWhiteSpace(OriginalName))
                    return OriginalName;
                return string.IsNullOrWhiteSpace(Title) ? "Файл" : Title;
            }
        }

        /// <summary>Является ли вложение картинкой.</summary>
        public bool IsImage
        {
            get
            {
                // Both checks are lowercased, so "IMAGE/PNG" or "photo.JPG" count as images; the
                // name check uses DisplayName, so with a blank original name Title decides, for
                // example ContentType null and Title "plan.webp" gives true.
                string ct = (ContentType ?? "").ToLowerInvariant();
                string n = (DisplayName ?? "").ToLowerInvariant();
                return ct.StartsWith("image/")
                    || n.EndsWith(".png") || n.EndsWith(".jpg")
                    || n.EndsWith(".jpeg") || n.EndsWith(".webp")
                    || n.EndsWith(".gif");
            }
        }
    }
}
