/*
 * Adds to the shared columns a template's task list, which TemplateContent stores as JSON of
 * PmTask objects.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace GALREVAN.ProjectManagement.Entities
{
    public class ProjectTemplate : PmBaseEntity
    {
        /// <summary>The template's tasks, as JSON.</summary>
        public string TemplateContent { get => JsonColumn.Write(TasksObj); set => TasksObj = JsonColumn.Read<List<PmTask>>(value); }
        /// <summary>
        /// Each task in the list is serialized through its own string columns, since its object
        /// forms are JSON-ignored.
        /// </summary>
        [NotMapped, JsonIgnore] public List<PmTask> TasksObj { get; set; }
    }
}
