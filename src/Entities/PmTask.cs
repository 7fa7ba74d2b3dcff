/*
 * Adds a task's own columns to the shared ones: the project it belongs to, its parent type and
 * several text fields.
 */
namespace GALREVAN.ProjectManagement.Entities
{
    public class PmTask : PmBaseEntity
    {
        public Guid? ProjectId { get; set; }
        public string ParentType { get; set; }
        public string ObjectAction { get; set; }
        public string RootCause { get; set; }
        public string Solution { get; set; }
        public string Attachment { get; set; }
    }
}
