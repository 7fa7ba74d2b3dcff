namespace GALREVAN.ProjectManagement.Entities.Interfaces
{
    /// <summary>The users (ids or roles) that an entity names in each part.</summary>
    public interface IPmUsersEntity
    {
        List<string> OwnerObj { get; set; }
        List<string> ManagementObj { get; set; }
        List<string> SupervisorObj { get; set; }
        List<string> CoordinatorObj { get; set; }
        List<string> AssigneeObj { get; set; }
        List<string> ViewerObj { get; set; }
    }
}
