/*
 * Keeps one row of extra named string properties per task, found by application id and task id.
 * Reads return untracked rows. PatchUpdateAsync merges the given keys into each task's stored
 * dictionary, creating the row when a task has none, and writes the whole batch with one save. The
 * single-item methods wrap the batch ones and return the first result.
 */
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.ProjectManagement.Business
{
    /// <summary>The extend properties of tasks, one row a task.</summary>
    public class TaskExtendPropertyRepository : ITaskExtendPropertyRepository
    {
        private readonly ProjectMngDbContext _dbContext;

        public TaskExtendPropertyRepository(ProjectMngDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public virtual async Task<PmTaskExtendProperty> GetTaskExtendPropertiesAsync(Guid applicationId, Guid taskId)
        {
            // Returns null when the task has no properties row.
            return (await GetTasksExtendPropertiesAsync(applicationId, new[] { taskId })).FirstOrDefault();
        }

        public virtual async Task<IEnumerable<PmTaskExtendProperty>> GetTasksExtendPropertiesAsync(Guid applicationId, IEnumerable<Guid> taskIds)
        {
            // The ids are copied into a list once, so the query works on a fixed set however
            // taskIds is produced.
            var ids = taskIds.ToList();
            // Rows come back untracked, so changing them and saving through this context stores
            // nothing.
            return await _dbContext.TaskExtendProperties.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && ids.Contains(x.TaskId))
                .ToListAsync();
        }

        public virtual async Task<PmTaskExtendProperty> PatchUpdateAsync(Guid applicationId, PmTaskExtendPropertyPatchRequestModel model, Guid actorId)
        {
            // Returns null only if the batch call returns nothing.
            return (await PatchUpdateAsync(applicationId, new[] { model }, actorId)).FirstOrDefault();
        }

        /// <summary>Sets the given properties of each task, keeping the others; a task without any gets its row.</summary>
        public virtual async Task<IEnumerable<PmTaskExtendProperty>> PatchUpdateAsync(Guid applicationId, IEnumerable<PmTaskExtendPropertyPatchRequestModel> models, Guid actorId)
        {
            var updated = new List<PmTaskExtendProperty>();
            foreach (var model in models)
            {
                // This lookup is tracked, so edits to the loaded row are picked up by the save
                // below; each model costs one query.
                var exist = await _dbContext.TaskExtendProperties
                    .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.TaskId == model.TaskId);
                if (exist == null)
                {
                    // A new row starts with an empty dictionary and takes the actor and local time
                    // as its creation stamp.
                    exist = new PmTaskExtendProperty
                    {
                        TaskId = model.TaskId,
                        ApplicationId = applicationId,
                        ExtendPropertiesObj = new Dictionary<string, string>(),
                        CreatedByUserId = actorId,
                        CreatedOnDate = DateTime.Now
                    };
                    _dbContext.TaskExtendProperties.Add(exist);
                }

                // A stored row whose column held null or blank JSON reads as a null dictionary, so
                // one is created here before the merge.
                exist.ExtendPropertiesObj ??= new Dictionary<string, string>();
                // Only the given keys are set and every other stored key stays. For example,
                // stored {a:1, b:2} patched with {b:3, c:4} becomes {a:1, b:3, c:4}. A null patch
                // dictionary changes only the modified stamp.
                foreach (var property in model.ExtendPropertiesObj ?? new Dictionary<string, string>())
                {
                    exist.ExtendPropertiesObj[property.Key] = property.Value;
                }
                // ExtendProperties is serialized from this dictionary each time it is read, so the
                // in-place change shows in the column value compared at save.
                exist.LastModifiedByUserId = actorId;
                exist.LastModifiedOnDate = DateTime.Now;
                updated.Add(exist);
            }

            // A single SaveChangesAsync writes every created and changed row of the batch
            // together.
            await _dbContext.SaveChangesAsync();
            return updated;
        }

        public virtual async Task<PmTaskExtendProperty> DeleteAsync(Guid applicationId, Guid taskId)
        {
            return (await DeleteManyAsync(applicationId, new[] { taskId })).FirstOrDefault();
        }

        /// <summary>Deletes the extend properties of the tasks with the given ids.</summary>
        public virtual async Task<IEnumerable<PmTaskExtendProperty>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            // Rows are loaded tracked so that RemoveRange can delete them. Ids without a row are
            // skipped, and the rows actually removed are what is returned.
            var deleted = await _dbContext.TaskExtendProperties
                .Where(x => x.ApplicationId == applicationId && deleteIds.Contains(x.TaskId))
                .ToListAsync();
            _dbContext.TaskExtendProperties.RemoveRange(deleted);
            await _dbContext.SaveChangesAsync();
            return deleted;
        }
    }
}
