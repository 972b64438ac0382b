/*
 * Serializable request with comment text and a type that is "Комментарий" unless the caller sets
 * another.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskCommentCreateRequest
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "comment_type")]
        public string CommentType { get; set; } = "Комментарий";
    }
}
