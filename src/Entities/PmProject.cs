/*
 * Adds to the shared columns a project's deleted flag, template id, default view and a Metadata
 * column holding a string dictionary as JSON.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace GALREVAN.ProjectManagement.Entities
{
    public class PmProject : PmBaseEntity
    {
        public bool IsDeleted { get; set; }
        public Guid? ProjectTemplateId { get; set; }
        public string DefaultView { get; set; }

        public string Metadata { get => JsonColumn.Write(MetadataObj); set => MetadataObj = JsonColumn.Read<Dictionary<string, string>>(value); }
        [NotMapped, JsonIgnore] public Dictionary<string, string> MetadataObj { get; set; }
    }
}
