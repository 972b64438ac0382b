/*
 * Serializable payload for a new task, mapping each property to a snake_case key. Every text field
 * is a string, dates included, so formatting is left to the caller; PlannedHours and ActualHours
 * are doubles that serialize as 0 when unset.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskCreateRequest
    {
        /// <summary>
        /// No value is generated here; it stays null unless the caller sets it.
        /// </summary>
        [DataMember(Name = "client_request_id")]
        public string ClientRequestId { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "project")]
        public string Project { get; set; }

        [DataMember(Name = "section")]
        public string Section { get; set; }

        [DataMember(Name = "subdivision")]
        public string Subdivision { get; set; }

        [DataMember(Name = "task_type")]
        public string TaskType { get; set; }

        [DataMember(Name = "assignee")]
        public string Assignee { get; set; }

        [DataMember(Name = "reviewer")]
        public string Reviewer { get; set; }

        [DataMember(Name = "author")]
        public string Author { get; set; }

        /// <summary>
        /// DueDate and CheckDate are plain strings, so their format is whatever the caller writes.
        /// </summary>
        [DataMember(Name = "due_date")]
        public string DueDate { get; set; }

        [DataMember(Name = "priority")]
        public string Priority { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "planned_hours")]
        public double PlannedHours { get; set; }

        [DataMember(Name = "actual_hours")]
        public double ActualHours { get; set; }

        [DataMember(Name = "source_data")]
        public string SourceData { get; set; }

        [DataMember(Name = "acceptance_criteria")]
        public string AcceptanceCriteria { get; set; }

        /// <summary>
        /// Checklist is a single string, not a list, so any item structure lives inside the text.
        /// </summary>
        [DataMember(Name = "checklist")]
        public string Checklist { get; set; }

        [DataMember(Name = "block_reason")]
        public string BlockReason { get; set; }

        [DataMember(Name = "check_date")]
        public string CheckDate { get; set; }

        [DataMember(Name = "review_comment")]
        public string ReviewComment { get; set; }
    }
}
