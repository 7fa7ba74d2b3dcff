/*
 * Holds the enums for the status, priority, standing against date and relation kind of projects
 * and tasks. PmBaseRepository.BuildGetAllQuery casts PmStatusEnums to int to match the Status
 * column, so these numeric values must stay fixed.
 */
namespace GALREVAN.ProjectManagement.Entities.Enums
{
    public enum PmStatusEnums
    {
        EditingStatus = 0,
        Done = 1,
        Close = 2,
        Completed = 3
    }

    public enum PmPriorityEnums
    {
        /// <summary>
        /// The values start at 1, so a default (zero) PmPriorityEnums names no member.
        /// </summary>
        Low = 1,
        Normal = 2,
        High = 3
    }

    /// <summary>Where a project or task stands against its ToDate.</summary>
    public enum PmStatusByDateEnums
    {
        FinishOnTime = 1,
        DoneOverdue = 2,
        OverdueToStart = 3,
        SoonOverdueToStart = 4
    }

    public enum RelationTypeEnums
    {
        Task = 0,
        Dependent = 1,
        PreDependent = 2,
        ClaimFrom = 3,
        ClaimTo = 4,
        IssueTo = 5,
        IssueFrom = 6,
        Requirement = 7
    }
}
