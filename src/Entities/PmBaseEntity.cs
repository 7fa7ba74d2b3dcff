/*
 * Holds the columns that projects, tasks and templates share, stored as strings and numbers that
 * EF Core maps. Each JSON string column pairs with an unmapped list: the getter serializes the
 * list through JsonColumn, and the setter replaces the list with a freshly read one. Status and
 * priority are stored as ints with enum views. The base repository filters on these string columns
 * and fills ACLObject and MetadataContentObjs before a save.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Entities.Interfaces;

namespace GALREVAN.ProjectManagement.Entities
{
    /// <summary>
    /// The columns that projects, tasks and templates share. Each column that holds JSON has an object
    /// form beside it (OwnerObj for Owner ...): the object form keeps the instance it hands out, and the
    /// column is written from it whenever it is read.
    /// </summary>
    public abstract class PmBaseEntity : IPmUsersEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }

        /// <summary>
        /// A null list gives a null column, and a blank column gives a null list. For example,
        /// OwnerObj ["u1","r1"] is stored as ["u1","r1"] in JSON, which is why the visibility
        /// filter searches the column for the quoted form "u1".
        /// </summary>
        public string Owner { get => JsonColumn.Write(OwnerObj); set => OwnerObj = JsonColumn.Read<List<string>>(value); }
        public string Management { get => JsonColumn.Write(ManagementObj); set => ManagementObj = JsonColumn.Read<List<string>>(value); }
        public string Supervisor { get => JsonColumn.Write(SupervisorObj); set => SupervisorObj = JsonColumn.Read<List<string>>(value); }
        public string Coordinator { get => JsonColumn.Write(CoordinatorObj); set => CoordinatorObj = JsonColumn.Read<List<string>>(value); }
        public string Assignee { get => JsonColumn.Write(AssigneeObj); set => AssigneeObj = JsonColumn.Read<List<string>>(value); }
        public string Viewer { get => JsonColumn.Write(ViewerObj); set => ViewerObj = JsonColumn.Read<List<string>>(value); }
        /// <summary>
        /// NotMapped keeps these lists out of the database mapping. JsonIgnore drops them when the
        /// entity itself is serialized, as template tasks are, so the JSON carries the string
        /// columns and reads back through their setters.
        /// </summary>
        [NotMapped, JsonIgnore] public List<string> OwnerObj { get; set; }
        [NotMapped, JsonIgnore] public List<string> ManagementObj { get; set; }
        [NotMapped, JsonIgnore] public List<string> SupervisorObj { get; set; }
        [NotMapped, JsonIgnore] public List<string> CoordinatorObj { get; set; }
        [NotMapped, JsonIgnore] public List<string> AssigneeObj { get; set; }
        [NotMapped, JsonIgnore] public List<string> ViewerObj { get; set; }

        public DateTime? EstimateFromDate { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public double? EstimateTime { get; set; }
        public double? ActualTime { get; set; }
        public int? Order { get; set; }
        public double? Weight { get; set; }
        public double? Rank { get; set; }

        /// <summary>
        /// Labels follows the same null and blank rules as the user columns.
        /// </summary>
        public string Labels { get => JsonColumn.Write(LabelsObjs); set => LabelsObjs = JsonColumn.Read<List<string>>(value); }
        [NotMapped, JsonIgnore] public List<string> LabelsObjs { get; set; }

        public int Status { get; set; }
        /// <summary>
        /// The cast accepts any int, including one with no named value, and the list filter
        /// compares Status as an int.
        /// </summary>
        [NotMapped, JsonIgnore] public PmStatusEnums StatusObj { get => (PmStatusEnums)Status; set => Status = (int)value; }
        public int Priority { get; set; }
        [NotMapped, JsonIgnore] public PmPriorityEnums PriorityObj { get => (PmPriorityEnums)Priority; set => Priority = (int)value; }
        public int WorkflowStatus { get; set; }

        /// <summary>The users and roles that may see the entity: its own and its ancestors'.</summary>
        public string ACL { get => JsonColumn.Write(ACLObject); set => ACLObject = JsonColumn.Read<List<string>>(value); }
        [NotMapped, JsonIgnore] public List<string> ACLObject { get; set; }

        /// <summary>
        /// Metadata items without an id get a new one from SaveMetadataAsync before they are
        /// written here.
        /// </summary>
        public string MetadataContent { get => JsonColumn.Write(MetadataContentObjs); set => MetadataContentObjs = JsonColumn.Read<List<MetadataContentItem>>(value); }
        [NotMapped, JsonIgnore] public List<MetadataContentItem> MetadataContentObjs { get; set; }
        public string MetaContentType { get; set; }

        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string Ref { get; set; }

        public int? c_left { get; set; }
        public int? c_right { get; set; }
        public int? c_level { get; set; }

        public Guid? CreatedByUserId { get; set; }
        /// <summary>
        /// The creation and modification dates are not nullable, unlike the plan dates above.
        /// </summary>
        public DateTime CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
    }
}
