/*
 * One row holds all the extra properties of a task, with their JSON column beside a dictionary,
 * plus creation and change stamps.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace GALREVAN.ProjectManagement.Entities
{
    /// <summary>The extra named properties of one task.</summary>
    public class PmTaskExtendProperty
    {
        /// <summary>
        /// TaskId is the key, so a task has at most one row, and the repository finds rows by task
        /// id.
        /// </summary>
        [Key] public Guid TaskId { get; set; }
        public Guid ApplicationId { get; set; }

        public string ExtendProperties { get => JsonColumn.Write(ExtendPropertiesObj); set => ExtendPropertiesObj = JsonColumn.Read<Dictionary<string, string>>(value); }
        [NotMapped, JsonIgnore] public Dictionary<string, string> ExtendPropertiesObj { get; set; }

        public Guid? CreatedByUserId { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
    }
}
