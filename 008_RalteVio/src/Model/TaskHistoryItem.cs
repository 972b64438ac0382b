/*
 * Represents one entry of a task's change history: the user, the action, the changed field and its
 * old and new values, all as text, plus a status-change check.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskHistoryItem
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "task_id")]
        public int TaskId { get; set; }

        /// <summary>Человекочитаемое имя — приходит с сервера.</summary>
        [DataMember(Name = "user_name")]
        public string UserName { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "field_name")]
        public string FieldName { get; set; }

        [DataMember(Name = "old_value")]
        public string OldValue { get; set; }

        [DataMember(Name = "new_value")]
        public string NewValue { get; set; }

        [DataMember(Name = "created_at")]
        public string CreatedAt { get; set; }

        /// <summary>Запись о смене статуса.</summary>
        public bool IsStatusChange
        {
            get
            {
                // A record counts as a status change when FieldName or Action contains "статус"
                // after lowercasing, with null taken as empty; Contains is case-sensitive, hence
                // the lowering, so "Статус задачи" gives true.
                string field = (FieldName ?? "").ToLowerInvariant();
                string action = (Action ?? "").ToLowerInvariant();
                return field.Contains("статус") || action.Contains("статус");
            }
        }
    }
}
