/*
 * Declares how tasks are read and written within an application. Reads come as a full list, a
 * count, a page or single tasks, and also by ancestry, parent, project or id list. Writes come as
 * whole-task saves, patch updates and deletes by id or code. Many write overloads differ only by a
 * reorder flag, and ReorderTasks can be called on its own for one project.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public interface ITaskRepository
    {
        Task<IEnumerable<PmTask>> ListAllAsync(Guid applicationId, TaskQueryModel q);
        Task<int> CountAllAsync(Guid applicationId, TaskQueryModel q);
        /// <summary>
        /// Unlike ListAllAsync, which returns every match, this returns the matches wrapped in a
        /// Pagination.
        /// </summary>
        Task<Pagination<PmTask>> GetAllAsync(Guid applicationId, TaskQueryModel q);

        Task<PmTask> FindAsync(Guid applicationId, Guid taskId);
        Task<PmTask> FindByCodeAsync(Guid applicationId, string code);

        /// <summary>
        /// Both tree reads take a nullable id, so a caller may pass no child or parent at all.
        /// </summary>
        Task<IEnumerable<PmTask>> GetAncestorsAsync(Guid applicationId, Guid? childId);
        Task<IEnumerable<PmTask>> GetDescendantsAsync(Guid applicationId, Guid? parentId);
        Task<IEnumerable<PmTask>> ListByParentTaskAsync(Guid applicationId, Guid taskId);
        Task<int> CountByParentTaskAsync(Guid applicationId, TaskQueryModel q);
        Task<IEnumerable<PmTask>> ListByProjectAsync(Guid applicationId, Guid? projectId);
        Task<IEnumerable<PmTask>> ListByListIdsAsync(Guid applicationId, IEnumerable<Guid> taskIds);

        /// <summary>
        /// Deletes come in pairs by id or code, with and without the reorder flag; the overloads
        /// without it leave the choice to the implementation.
        /// </summary>
        Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId);
        Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, bool reorder);
        Task<PmTask> DeleteAsync(Guid applicationId, string taskCode);
        Task<PmTask> DeleteAsync(Guid applicationId, string taskCode, bool reorder);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes, bool reorder);

        Task<PmTask> SaveAsync(Guid applicationId, PmTask task, Guid actorId);
        /// <summary>
        /// The actor is nullable on the batch and patch writes but required on the single-task save
        /// above.
        /// </summary>
        Task<IEnumerable<PmTask>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, Guid? actorId);
        Task<IEnumerable<PmTask>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, bool reorder, Guid? actorId);

        Task<PmTask> PatchUpdateAsync(Guid applicationId, TaskPatchRequestModel task, Guid? actorId);
        Task<IEnumerable<PmTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, Guid? actorId);
        /// <summary>
        /// ignoreIfNotExist lets a batch patch name tasks that may not be stored.
        /// </summary>
        Task<IEnumerable<PmTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool ignoreIfNotExist, Guid? actorId);
        Task<IEnumerable<PmTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool ignoreIfNotExist, bool reorder, Guid? actorId);

        Task ReorderTasks(Guid applicationId, Guid? projectId);
    }
}
