/*
 * Declares the task operations a caller works with, on behalf of a request user. Reads and writes
 * that take a RequestUser return TaskViewModel objects, while the plain list and count reads and
 * all deletes return PmTask entities. Besides finds, saves, patches and deletes by id or code, it
 * links tasks to external objects, unlinks them, marks them done and looks tasks up by reference
 * or linked object id.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public interface ITaskService
    {
        /// <summary>
        /// These two reads take no actor, unlike the paged read below.
        /// </summary>
        Task<IEnumerable<PmTask>> ListAllAsync(Guid applicationId, TaskQueryModel q);
        Task<int> CountAllAsync(Guid applicationId, TaskQueryModel q);
        Task<Pagination<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel q, RequestUser actor);
        /// <summary>
        /// Pages the tasks of one project as view models; the demo program calls this with Sort set
        /// to Code.
        /// </summary>
        Task<Pagination<TaskViewModel>> GetByProjectAsync(Guid applicationId, Guid projectId, TaskQueryModel q, RequestUser actor);
        Task<IEnumerable<PmTask>> ListByProjectAsync(Guid applicationId, Guid? projectId);
        Task<IEnumerable<PmTask>> ListByParentTaskAsync(Guid applicationId, Guid parentTaskId);

        Task<TaskViewModel> FindAsync(Guid applicationId, Guid taskId, RequestUser actor);
        /// <summary>
        /// The overloads without includeRelation leave that choice to the implementation.
        /// </summary>
        Task<TaskViewModel> FindAsync(Guid applicationId, Guid taskId, bool includeRelation, RequestUser actor);
        Task<TaskViewModel> FindByCodeAsync(Guid applicationId, string code, RequestUser actor);
        Task<TaskViewModel> FindByCodeAsync(Guid applicationId, string code, bool includeRelation, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> GetAncestorsAsync(Guid applicationId, Guid? childId, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> GetDescendantsAsync(Guid applicationId, Guid? parentId, RequestUser actor);

        /// <summary>
        /// Saves the task under the given parent task id instead of relying on the task's own
        /// ParentId.
        /// </summary>
        Task<TaskViewModel> SaveSubTaskAsync(Guid applicationId, Guid parentTaskId, PmTask task, RequestUser actor);
        Task<TaskViewModel> SaveAsync(Guid applicationId, PmTask task, RequestUser actor);
        /// <summary>
        /// Takes the task's relations along with the task in one call.
        /// </summary>
        Task<TaskViewModel> SaveAsync(Guid applicationId, PmTask task, IEnumerable<PmTaskRelation> taskRelations, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, bool reorder, RequestUser actor);
        Task<TaskViewModel> PatchUpdateAsync(Guid applicationId, TaskPatchRequestModel task, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool reorder, RequestUser actor);

        /// <summary>
        /// Deletes return the removed entities rather than view models.
        /// </summary>
        Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, RequestUser actor);
        Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, bool reorder, RequestUser actor);
        Task<PmTask> DeleteAsync(Guid applicationId, string taskCode, RequestUser actor);
        Task<PmTask> DeleteAsync(Guid applicationId, string taskCode, bool reorder, RequestUser actor);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder, RequestUser actor);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes, RequestUser actor);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes, bool reorder, RequestUser actor);

        /// <summary>
        /// The external-link methods all work from a TaskExternalLinkModel or a reference, by
        /// object id or by ref id, type and action.
        /// </summary>
        Task<IEnumerable<PmTask>> LinkTaskExternal(Guid applicationId, TaskExternalLinkModel model, RequestUser actor);
        Task<TaskViewModel> UnlinkTaskExternal(Guid applicationId, Guid taskId, RequestUser actor);
        /// <summary>
        /// Takes no actor and returns a bare entity.
        /// </summary>
        Task<PmTask> GetByRef(Guid applicationId, Guid refId, string refType, string refAction);
        Task<Pagination<PmTask>> GetListTaskLinkByObjectId(Guid applicationId, Guid objectId);
        Task<IEnumerable<PmTask>> MarkTaskDone(Guid applicationId, TaskExternalLinkModel model, RequestUser actor);
    }
}
