/*
 * Request shapes that carry project, task and template data as plain settable properties, with no
 * checks or logic of their own. TaskBaseModel holds the task fields shared by TaskRequestModel,
 * which adds related tasks, and by TemplateTaskModel, which TemplateResquestModel nests as its
 * task list. TaskPatchRequestModel repeats those fields in nullable form and adds more. Nothing
 * here enforces required fields or ranges, or checks that FromDate comes before ToDate.
 */
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;

namespace GALREVAN.ProjectManagement.Models
{
    public class ProjectRequestModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? ProjectTemplateId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<string> OwnerObj { get; set; }
        public List<string> ManagementObj { get; set; }
        public List<string> AssigneeObj { get; set; }
        public List<string> ViewerObj { get; set; }
        /// <summary>
        /// StatusObj and PriorityObj are not nullable, so a request that omits them carries the
        /// enum's default value rather than null.
        /// </summary>
        public PmStatusEnums StatusObj { get; set; }
        public PmPriorityEnums PriorityObj { get; set; }
        public List<string> LabelsObjs { get; set; }
        public List<MetadataContentItem> MetadataContentObjs { get; set; }
    }

    /// <summary>
    /// These task fields are shared by TaskRequestModel and TemplateTaskModel, so a change here
    /// reaches both. TaskPatchRequestModel declares its own copies, so it does not pick up such a
    /// change automatically.
    /// </summary>
    public class TaskBaseModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? ParentId { get; set; }
        public List<string> OwnerObj { get; set; }
        public List<string> ManagementObj { get; set; }
        public List<string> SupervisorObj { get; set; }
        public List<string> CoordinatorObj { get; set; }
        public List<string> AssigneeObj { get; set; }
        public List<string> ViewerObj { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public double? EstimateTime { get; set; }
        public double? ActualTime { get; set; }
        public int? Order { get; set; }
        /// <summary>
        /// As in ProjectRequestModel, these enums are not nullable, so an omitted status or
        /// priority arrives as the enum default.
        /// </summary>
        public PmStatusEnums StatusObj { get; set; }
        public PmPriorityEnums PriorityObj { get; set; }
        public List<string> LabelsObjs { get; set; }
        public List<MetadataContentItem> MetadataContentObjs { get; set; }
    }

    public class TaskRequestModel : TaskBaseModel
    {
        public List<RelatedTaskModel> RelatedTasks { get; set; }
    }

    /// <summary>A task as a template holds it.</summary>
    public class TemplateTaskModel : TaskBaseModel
    {
    }

    /// <summary>A partial change of a task: only the fields that are set are changed.</summary>
    public class TaskPatchRequestModel
    {
        /// <summary>
        /// Unlike in TaskBaseModel, Id, StatusObj, PriorityObj and the other value-type fields here
        /// are nullable. A zero or an enum default sent on purpose can therefore be told apart from
        /// a field left out.
        /// </summary>
        public Guid? Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? ParentId { get; set; }
        public List<string> OwnerObj { get; set; }
        public List<string> ManagementObj { get; set; }
        public List<string> SupervisorObj { get; set; }
        public List<string> CoordinatorObj { get; set; }
        public List<string> AssigneeObj { get; set; }
        public List<string> ViewerObj { get; set; }
        /// <summary>
        /// EstimateFromDate, WorkflowStatus, AclObject, MetaContentType, RootCause, Solution,
        /// CLeft, CRight, CLevel and the Object fields have no counterpart in TaskBaseModel. They
        /// exist on this model but not on TaskRequestModel.
        /// </summary>
        public DateTime? EstimateFromDate { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public double? EstimateTime { get; set; }
        public double? ActualTime { get; set; }
        public int? Order { get; set; }
        public List<string> LabelsObjs { get; set; }
        public PmStatusEnums? StatusObj { get; set; }
        public int? WorkflowStatus { get; set; }
        public PmPriorityEnums? PriorityObj { get; set; }
        public List<string> AclObject { get; set; }
        public string MetaContentType { get; set; }
        public List<MetadataContentItem> MetadataContentObjs { get; set; }
        public string RootCause { get; set; }
        public string Solution { get; set; }
        public int? CLeft { get; set; }
        public int? CRight { get; set; }
        public int? CLevel { get; set; }
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string ObjectAction { get; set; }
        public List<RelatedTaskModel> RelatedTasks { get; set; }
    }

    /// <summary>Tasks to link to (or mark done for) an outside object.</summary>
    public class TaskExternalLinkModel
    {
        /// <summary>
        /// ListTaskId is an array rather than a List like the other id collections, and nothing
        /// here stops it being null, empty or holding repeated ids.
        /// </summary>
        public Guid[] ListTaskId { get; set; }
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string ObjectAction { get; set; }
    }

    public class PmTaskExtendPropertyPatchRequestModel
    {
        public Guid TaskId { get; set; }
        /// <summary>
        /// Dictionary keys are unique, so one request carries at most one value per property name.
        /// </summary>
        public Dictionary<string, string> ExtendPropertiesObj { get; set; }
    }

    public class TemplateResquestModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }
        public double? EstimateTime { get; set; }
        public List<string> OwnerObj { get; set; }
        public List<string> ManagementObj { get; set; }
        public List<string> AssigneeObj { get; set; }
        /// <summary>
        /// Each template task is a full TaskBaseModel, including its own ProjectId, ParentId,
        /// dates, status and people lists.
        /// </summary>
        public List<TemplateTaskModel> TemplateContentObj { get; set; }
    }

    public class TaskTemplateRequestModel
    {
        public string Code { get; set; }
        public Guid? ParentId { get; set; }
    }

    public class ImportTaskRequestModel
    {
        /// <summary>
        /// TemplateId and TemplateCode are both nullable, and nothing here requires either of them
        /// or stops both from being set.
        /// </summary>
        public Guid? TemplateId { get; set; }
        public string TemplateCode { get; set; }
    }
}
