using GALREVAN.Metadata.Models.Query;
using GALREVAN.ProjectManagement.Entities.Enums;

namespace GALREVAN.ProjectManagement.Models
{
    /// <summary>The filters, paging and sort of a list query, with the actor it is limited to.</summary>
    public class PmBaseQueryModel : IMetadataQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public Guid? Id { get; set; }
        public List<Guid> ListId { get; set; }
        public Guid? ParentId { get; set; }
        public List<PmStatusEnums> StatusObjs { get; set; }
        public Guid? RefObjectId { get; set; }
        public List<MetadataQueryItem> MetaDataQueries { get; set; }

        public int? PageSize { get; set; }
        public int? CurrentPage { get; set; }
        /// <summary>A column name, "-" before it for descending order.</summary>
        public string Sort { get; set; }

        /// <summary>When set, only what this user, or one of ActorInfo's roles, may see is listed.</summary>
        public Guid? ActorUser { get; set; }
        public List<string> ActorInfo { get; set; }
    }

    public class ProjectQueryModel : PmBaseQueryModel
    {
    }

    public class TaskQueryModel : PmBaseQueryModel
    {
        public Guid? ProjectId { get; set; }
        public List<Guid> ProjectIds { get; set; }
        public List<string> Types { get; set; }
        public bool IsUnlinked { get; set; }
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string ObjectAction { get; set; }
        public string RefType { get; set; }
        public string RefAction { get; set; }
        public bool? GetDescription { get; set; }
        public bool? GetLabelsObjs { get; set; }
        public bool? GetRootCause { get; set; }
        public bool? GetSolution { get; set; }
    }

    public class TemplateQueryModel : PmBaseQueryModel
    {
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
    }
}
