namespace GALREVAN.ProjectManagement.Entities
{
    /// <summary>One metadata field of a project, task or template, kept in its MetadataContent column.</summary>
    public class MetadataContentItem
    {
        public Guid Id { get; set; }
        public string FieldName { get; set; }
        public string Value { get; set; }
    }
}
