using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public partial class TaskService
    {
        /// <summary>
        /// Changes the fields that each request sets, on tasks the actor may change (a request for an unknown task
        /// creates it).
        /// </summary>
        public virtual async Task<IEnumerable<TaskViewModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool reorder, RequestUser actor)
        {
            // Only requests that carry an Id are looked up. Requests without one have no stored
            // task to check.
            var existingTasks = await _taskRepository.ListByListIdsAsync(applicationId, tasks.Where(x => x.Id.HasValue).Select(x => x.Id.Value));
            foreach (var task in existingTasks)
            {
                // SetPermission runs against the stored tasks before the repository writes
                // anything.
                SetPermission(task, actor);
            }

            var res = await _taskRepository.PatchUpdateAsync(applicationId, tasks, false, reorder, actor.UserId);

            return await _taskModelFactory.Create(res, true, actor);
        }
    }
}
