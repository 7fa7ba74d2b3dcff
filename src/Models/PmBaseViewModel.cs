/*
 * Defines what callers see of projects, tasks and templates. The shared base has the entity's data
 * with the user parts as lists and status and priority as enums, a nullable date-based status, and
 * flags telling what the viewer may do. The subclasses add the project, task and template fields,
 * and a task view also carries its related tasks and extend properties.
 */
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Entities.Interfaces;

namespace GALREVAN.ProjectManagement.Models
{
    /// <summary>What a view model of a project, task or template shows, with what the viewer may do.</summary>
    public class PmBaseViewModel : IPmUsersEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }

        /// <summary>
        /// The parts and ACL are lists here, with no JSON string columns beside them.
        /// </summary>
        public List<string> OwnerObj { get; set; }
        public List<string> ManagementObj { get; set; }
        public List<string> SupervisorObj { get; set; }
        public List<string> CoordinatorObj { get; set; }
        public List<string> AssigneeObj { get; set; }
        public List<string> ViewerObj { get; set; }
        public List<string> ACLObject { get; set; }

        public DateTime? EstimateFromDate { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public double? EstimateTime { get; set; }
        public double? ActualTime { get; set; }
        public int? Order { get; set; }
        public List<string> LabelsObjs { get; set; }
        /// <summary>
        /// Status and priority are held as enums directly, without int columns.
        /// </summary>
        public PmStatusEnums StatusObj { get; set; }
        public PmPriorityEnums PriorityObj { get; set; }
        public List<MetadataContentItem> MetadataContentObjs { get; set; }
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }

        /// <summary>
        /// Nullable, so a view can carry no date-based status at all.
        /// </summary>
        public PmStatusByDateEnums? StatusByDate { get; set; }

        /// <summary>
        /// These flags hold no logic; each is false until whoever builds the view sets it.
        /// </summary>
        public bool AllowToModify { get; set; }
        public bool AllowToChangeStatus { get; set; }
        public bool AllowToView { get; set; }
        public bool AllowToModifyManager { get; set; }
        public bool AllowToModifyAssignee { get; set; }
        public bool AllowToModifySupervisor { get; set; }
        public bool AllowToModifyCoordinator { get; set; }
        public bool AllowToModifyFromDate { get; set; }
        public bool AllowToModifyToDate { get; set; }
        public bool AllowToModifyFinishDate { get; set; }
        public bool AllowToCreateSubTasks { get; set; }
    }

    public class ProjectViewModel : PmBaseViewModel
    {
        public Guid? ProjectTemplateId { get; set; }
        public string DefaultView { get; set; }
    }

    public class TaskViewModel : PmBaseViewModel
    {
        public Guid? ProjectId { get; set; }
        public string ObjectAction { get; set; }
        public string RootCause { get; set; }
        public string Solution { get; set; }
        public List<RelatedTaskModel> RelatedTasks { get; set; }
        public TaskExtendPropertiesModel TaskExtendPropertiesModel { get; set; }
    }

    public class TemplateViewModel : PmBaseViewModel
    {
        /// <summary>
        /// Template tasks appear as TemplateTaskModel items, not as the PmTask list the entity
        /// stores.
        /// </summary>
        public List<TemplateTaskModel> TemplateContentObj { get; set; }
    }

    /// <summary>A task related to the viewed task, seen from the viewed task's side.</summary>
    public class RelatedTaskModel
    {
        /// <summary>
        /// Besides the relation's id and type, the model can hold the related task's id, its name
        /// and its full view.
        /// </summary>
        public Guid RelationId { get; set; }
        public RelationTypeEnums RelationType { get; set; }
        public Guid? RelationTaskId { get; set; }
        public string Name { get; set; }
        public TaskViewModel Task { get; set; }
    }

    public class TaskExtendPropertiesModel
    {
        /// <summary>
        /// Carries a task's extra properties without the row's application id or its stamps.
        /// </summary>
        public Guid TaskId { get; set; }
        public Dictionary<string, string> ExtendPropertiesObj { get; set; }
    }
}
