/*
 * Stores and reads project-management tasks for one application at a time through Entity
 * Framework, with a per-task cache keyed both by task id and by task code. Single reads go through
 * FindAsync or FindByCodeAsync, which fill the cache, while list and count reads go through
 * BuildQuery, which starts from a parameterized raw SQL select and adds LINQ filters. Saves,
 * patches and deletes commit with one SaveChangesAsync per call, then evict the affected cache
 * entries and, when the task tree may have changed, enqueue a Hangfire job that runs ReorderTasks
 * once per project. New tasks get their Code from the sequence service, and a per-project or
 * per-application sequence is created the first time none is returned. Ancestor and descendant
 * lookups compare c_left/c_right bounds within one project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire;
using LinqKit;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Services.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Metadata.Common;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ProjectManagement.Business.Configs;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB;
using Microsoft.Data.SqlClient;
using GALREVAN.Metadata.Common.Extensions;
using Dapper;

namespace GALREVAN.ProjectManagement.Business
{
    /// <summary>
    /// The same context and cache service are handed to PmBaseRepository, which supplies the
    /// metadata/ACL helpers and BuildGetAllQuery used below.
    /// </summary>
    public class EfTaskRepository : PmBaseRepository, ITaskRepository
    {
        /// <summary>
        /// Both BuildCacheKey overloads use this prefix followed directly by the application id and
        /// then the task id or code, with no separator, e.g. "task-" + appGuid + taskGuid.
        /// </summary>
        private const string CachePrefix = "task-";
        /// <summary>
        /// Kept here as well as in the base so this class can query Tasks and Projects and reach
        /// the raw connection for the reorder procedure.
        /// </summary>
        private readonly ProjectMngDbContext _dbContext;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// A null result from GetNextSequenceById is treated as "no sequence yet", which leads to
        /// CreateNewSequenceIfNeeded and one retry.
        /// </summary>
        private readonly ISequenceService _sequenceService;

        public EfTaskRepository(IConfiguration configuration,
            StatusByDateSettings statusByDateSettings,
            ProjectMngDbContext dbContext,
            ICacheService cacheService,
            ISequenceService sequenceService)
            : base(configuration, statusByDateSettings, dbContext, cacheService)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            _sequenceService = sequenceService;
        }

        /// <summary>
        /// Resolved from the EF model on each access, so the raw SQL in BuildQuery follows whatever
        /// table PmTask is mapped to.
        /// </summary>
        protected string PmTaskTableName
        {
            get
            {
                return _dbContext.Model.FindEntityType(typeof(PmTask)).GetTableName();
            }
        }

        #region BASIC CRUD
        
        /// <inheritdoc />
        public virtual async Task<IEnumerable<PmTask>> ListAllAsync(Guid applicationId, TaskQueryModel q)
        {
            // Capped at 200 rows with no ordering applied here, so callers needing more or a
            // stable order should use GetAllAsync.
            return await BuildQuery(applicationId, q).Take(200).ToListAsync();
        }

        /// <inheritdoc />
        public virtual async Task<int> CountAllAsync(Guid applicationId, TaskQueryModel q)
        {
            // Counts the full filtered set without the 200-row cap, so it can exceed the number of
            // rows ListAllAsync returns.
            return await BuildQuery(applicationId, q).CountAsync();
        }

        public virtual async Task<Pagination<PmTask>> GetAllAsync(Guid applicationId, TaskQueryModel q)
        {
            // The defaults are written back into q, so the caller sees PageSize 20 and CurrentPage
            // 1 when it left them null.
            q.PageSize ??= 20;
            q.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, q);

            #region #### Truy van danh sach/phan trang ####

            var orderBySql = string.Empty;
            // An empty sort and "-LastModifiedOnDate" get the same fixed order: ProjectId
            // ascending, then FromDate newest first, and no SQL sort string is passed on.
            if (string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query
                    .OrderBy(x => x.ProjectId)
                    .ThenByDescending(x => x.FromDate);
            }
            else
            {
                // Any other sort value is handed to GetPagedAsync unchanged, and no LINQ ordering
                // is added.
                orderBySql = q.Sort;
            }

            var tasks = await query.GetPagedAsync(q.CurrentPage.Value, q.PageSize.Value, orderBySql);
            
            #endregion
            
            return tasks;
        }

        /// <inheritdoc />
        public virtual async Task<PmTask> FindAsync(Guid applicationId, Guid taskId)
        {
            // Keyed by id; FindByCodeAsync keeps a separate code-keyed entry, and InvalidCache
            // removes both.
            var cacheKey = BuildCacheKey(applicationId, taskId);

            // The loaded entity is not tracked by the context, so edits to the returned object are
            // not saved unless it is attached again.
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                return await _dbContext.Tasks.AsNoTracking()
                    .FirstOrDefaultAsync(x =>
                        x.ApplicationId == applicationId &&
                        x.Id == taskId);
            });
        }

        /// <inheritdoc />
        public virtual async Task<PmTask> FindByCodeAsync(Guid applicationId, string code)
        {
            // A blank code returns null before any cache or database access.
            if (string.IsNullOrWhiteSpace(code))
            {
                return null;
            }

            // This key differs from the id key in FindAsync, so the same task can sit in the cache
            // twice.
            var cacheKey = BuildCacheKey(applicationId, code);

            return await _cacheService.GetOrCreate(cacheKey,
                async () => await _dbContext.Tasks.AsNoTracking()
                    .FirstOrDefaultAsync(x => 
                        x.ApplicationId == applicationId && 
                        x.Code == code));
        }

        /// <inheritdoc />
        public virtual async Task<IEnumerable<PmTask>> GetAncestorsAsync(Guid applicationId, Guid? childId)
        {
            if (!childId.HasValue)
            {
                return null;
            }

            // Goes through the cache to get the child's bounds and ProjectId. A missing child
            // yields null, not an empty list.
            var child = await FindAsync(applicationId, childId.Value);
            if (child is null)
            {
                return null;
            }

            // Bounds are inclusive, so the child itself is returned. Example: with child (5,6),
            // parent (2,9), root (1,20) and sibling (7,8), the ids of child, parent and root
            // match, but the sibling's do not.
            var ids = await _dbContext.Tasks.AsNoTracking()
                .Where(x =>
                    x.ApplicationId == applicationId &&
                    x.c_left <= child.c_left && 
                    x.c_right >= child.c_right &&
                    x.ProjectId == child.ProjectId)
                .Select(x => x.Id)
                .ToListAsync();

            // Each id is loaded again through FindAsync, one cache lookup or query per id, in the
            // order the database returned them.
            return await ListByListIdsAsync(applicationId, ids);
        }

        /// <inheritdoc />
        public virtual async Task<IEnumerable<PmTask>> GetDescendantsAsync(Guid applicationId, Guid? parentId)
        {
            if (!parentId.HasValue)
            {
                return null;
            }

            // A null id or an unknown parent returns null, not an empty list.
            var parent = await FindAsync(applicationId, parentId.Value);
            if (parent is null)
            {
                return null;
            }

            // Inclusive bounds make the parent part of its own descendants. Example: parent (2,9)
            // matches children (3,4) and (5,8) and grandchild (6,7).
            var ids = await _dbContext.Tasks.AsNoTracking()
                .Where(x =>
                    x.ApplicationId == applicationId &&
                    x.c_left >= parent.c_left &&
                    x.c_right <= parent.c_right &&
                    x.ProjectId == parent.ProjectId)
                .Select(x => x.Id)
                .ToListAsync();

            // Same per-id reload as in GetAncestorsAsync, so the cached copies are what callers
            // get.
            return await ListByListIdsAsync(applicationId, ids);
        }

        /// <inheritdoc />
        public virtual async Task<IEnumerable<PmTask>> ListByParentTaskAsync(Guid applicationId, Guid taskId)
        {
            // Only direct children by ParentId. The whole subtree needs GetDescendantsAsync.
            return await _dbContext.Tasks.AsNoTracking()
                .Where(x => 
                    x.ApplicationId == applicationId && 
                    x.ParentId == taskId)
                .ToListAsync();
        }
        
        /// <inheritdoc />
        public virtual async Task<int> CountByParentTaskAsync(Guid applicationId, TaskQueryModel q)
        {
            // Take runs before Count, so the result is at most 200 even when more rows match.
            return await BuildQuery(applicationId, q).Take(200).CountAsync();
        }
        
        /// <inheritdoc />
        public virtual async Task<IEnumerable<PmTask>> ListByProjectAsync(Guid applicationId, Guid? projectId)
        {
            // A null projectId lists tasks with no project, counting both null and Guid.Empty as
            // "no project".
            if (projectId is not null)//list by projectid
            {
                return await _dbContext.Tasks.AsNoTracking()
                    .Where(x => 
                        x.ApplicationId == applicationId && 
                        x.ProjectId == projectId)
                    .ToListAsync();
            }
            else//list no project task
            {
                return await _dbContext.Tasks.AsNoTracking()
                    .Where(x => 
                        x.ApplicationId == applicationId && 
                        (x.ProjectId == null || x.ProjectId == Guid.Empty))
                    .ToListAsync();
            }
        }

        /// <inheritdoc />
        public virtual async Task<IEnumerable<PmTask>> ListByListIdsAsync(Guid applicationId, IEnumerable<Guid> taskIds)
        {
            // Result order follows taskIds. Guid.Empty entries and ids with no task are dropped
            // silently, and duplicate ids give duplicate entries.
            var res = new List<PmTask>();

            foreach (var id in taskIds.Where(x => x != Guid.Empty))
            {
                var data = await FindAsync(applicationId, id);
                if (data is not null)
                {
                    res.Add(data);
                }
            }

            return res;
        }

        /// <inheritdoc />
        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId)
        {
            return await DeleteAsync(applicationId, taskId, true);
        }

        /// <inheritdoc />
        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, bool reorder)
        {
            // Loaded without tracking. RemoveRange then attaches it and marks it deleted.
            var task = await _dbContext.Tasks.AsNoTracking().FirstOrDefaultAsync(x => 
                x.ApplicationId == applicationId && 
                x.Id == taskId);

            if (task is null)
            {
                // Unknown ids, or ids belonging to another application, throw rather than return
                // null.
                throw new ArgumentException("TaskNotFound");
            }

            // Metadata and ACL entries for the task are removed before the row is staged for
            // deletion.
            await DeleteMetadataAndAcl(applicationId, "PmTask", new string[]{task.Id.ToString()});

            _dbContext.Tasks.RemoveRange(task);
            await _dbContext.SaveChangesAsync();
            // Runs after the commit, so a failed save leaves the cache untouched.
            InvalidCache(applicationId, task);

            if (reorder)
            {
                // Enqueued after the commit so the background job sees the row already gone. A
                // task with no project enqueues a job that ReorderTasks returns from at once.
                BackgroundJob.Enqueue(() => ReorderTasks(applicationId, task.ProjectId));
            }
            
            return task;
        }

        /// <inheritdoc />
        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, string taskCode)
        {
            return await DeleteAsync(applicationId, taskCode, true);
        }

        /// <inheritdoc />
        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, string taskCode, bool reorder)
        {
            // Goes through the code cache. A blank code gives null here and therefore
            // TaskNotFound.
            var task = await FindByCodeAsync(applicationId, taskCode);
            if (task is null)
            {
                throw new ArgumentException("TaskNotFound");
            }

            // The removal is staged before the metadata and ACL call and is only committed by the
            // SaveChangesAsync after it.
            _dbContext.Tasks.RemoveRange(task);
            
            await DeleteMetadataAndAcl(applicationId, "PmTask", new string[]{task.Id.ToString()});

            await _dbContext.SaveChangesAsync();
            InvalidCache(applicationId, task);

            if (reorder)
            {
                BackgroundJob.Enqueue(() => ReorderTasks(applicationId, task.ProjectId));
            }
            
            return task;
        }

        /// <inheritdoc />
        public virtual async Task<PmTask> SaveAsync(Guid applicationId, PmTask task, Guid actorId)
        {
            // Wraps the batch overload, so a single save also reorders and runs the same metadata,
            // ACL and cache steps.
            return (await SaveAsync(applicationId, new[] { task }, actorId)).FirstOrDefault();
        }

        public virtual async Task<IEnumerable<PmTask>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, Guid? actorId)
        {
            // Reordering is on by default for batch saves.
            return await SaveAsync(applicationId, tasks, true, actorId);
        }

        /// <summary>
        /// Full-replace save: a task with no stored row is inserted, and a stored task has every
        /// listed field overwritten from the input, nulls included. All changes commit together
        /// after the loop.
        /// </summary>
        public virtual async Task<IEnumerable<PmTask>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, bool reorder, Guid? actorId)
        {
            var updatedTasks = new List<PmTask>();
            bool isReorder = false;

            foreach (var task in tasks)
            {
                #region ### Validates ###

                // Loaded with tracking so the field copies below on exist are what
                // SaveChangesAsync writes.
                var exist = await _dbContext.Tasks.FirstOrDefaultAsync(x => 
                    x.ApplicationId == applicationId && 
                    x.Id == task.Id);

                #endregion

                #region ### Add New ###

                if (exist is null)
                {
                    // Sinh mã tự động
                    if (task.Id.Equals(Guid.Empty))
                    {
                        // Only an empty Id is replaced. A non-empty Id with no stored row is
                        // inserted under that Id.
                        task.Id = Guid.NewGuid();
                    }

                    if (task.ProjectId.HasValue)
                    {
                        // When the task has a project, the project's sequence is tried first, and
                        // a value from it replaces any Code the caller supplied.
                        var taskCode = await _sequenceService.GetNextSequenceById(applicationId, task.ProjectId.Value);
                        if (taskCode is not null)
                        {
                            task.Code = taskCode.Value;
                        }
                    }

                    // Fallback when no code was produced: use the task's project as the sequence
                    // owner if it exists, or else an application-wide sequence keyed by
                    // applicationId with code "PER".
                    if (string.IsNullOrEmpty(task.Code))
                    {
                        var sequenceCode = "PER";
                        var sequenceId = applicationId;
                        var sequenceName = "Unknown";

                        // A ProjectId that matches no project falls back to the application-wide
                        // defaults set above.
                        var project = _dbContext.Projects.Find(task.ProjectId);
                        if (project is not null)
                        {
                            sequenceId = project.Id;
                            sequenceCode = project.Code;
                            sequenceName = project.Name;
                        }
                        
                        var nextTaskCode = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                        if (nextTaskCode is null)
                        {
                            // Create new sequence
                            await CreateNewSequenceIfNeeded(applicationId, sequenceId, sequenceCode, sequenceName);

                            // Retried once after the creation attempt. If it is still null the
                            // task is saved with an empty Code.
                            nextTaskCode = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                        }

                        if (nextTaskCode is not null)
                        {
                            task.Code = nextTaskCode.Value;
                        }
                    }

                    task.ApplicationId = applicationId;
                    // Local server time, not UTC, is stored for both timestamps.
                    task.CreatedOnDate = DateTime.Now;

                    if (actorId is not null)
                    {
                        task.CreatedByUserId = actorId;
                    }

                    task.LastModifiedOnDate = DateTime.Now;
                    
                    if (actorId is not null)
                    {
                        task.LastModifiedByUserId = actorId;
                    }

                    // Only staged. Nothing is written until the single SaveChangesAsync after the
                    // loop.
                    _dbContext.Tasks.Add(task);

                    updatedTasks.Add(task);

                    // Any insert in the batch marks it for reordering.
                    isReorder = true;

                    // Skips the update block below, which only applies to stored rows.
                    continue;
                }

                #endregion

                #region ### Update ###

                // Evicted before Code is overwritten. The eviction after the save only knows the
                // new code, so the old code's entry would otherwise remain.
                InvalidCache(applicationId, exist);
                // Unlike PatchUpdateAsync, nulls in the input clear the stored values here.
                exist.Code = task.Code;
                exist.Name = task.Name;
                exist.Description = task.Description;
                exist.Type = task.Type;
                exist.ManagementObj = task.ManagementObj;
                exist.OwnerObj = task.OwnerObj;
                exist.SupervisorObj = task.SupervisorObj;
                exist.CoordinatorObj = task.CoordinatorObj;
                exist.AssigneeObj = task.AssigneeObj;
                exist.ViewerObj = task.ViewerObj;
                exist.ProjectId = task.ProjectId;
                // A null ParentId keeps the current parent, and only an actual change of parent
                // flags the batch for reordering.
                if (task.ParentId.HasValue)
                {
                    // update order
                    if (task.ParentId != exist.ParentId)
                    {
                        exist.ParentId = task.ParentId;

                        isReorder = true;
                    }
                }
                exist.EstimateFromDate = task.EstimateFromDate;
                exist.FromDate = task.FromDate;
                exist.ToDate = task.ToDate;
                exist.FinishDate = task.FinishDate;
                exist.ActualTime = task.ActualTime;
                exist.EstimateTime = task.EstimateTime;
                // Order is copied as given and does not by itself trigger a reorder.
                exist.Order = task.Order;
                exist.LabelsObjs = task.LabelsObjs;
                exist.StatusObj = task.StatusObj;
                exist.WorkflowStatus = task.WorkflowStatus;
                exist.PriorityObj = task.PriorityObj;
                exist.ACL = task.ACL;
                exist.MetaContentType = task.MetaContentType;
                exist.MetadataContent = task.MetadataContent;
                exist.ObjectId = task.ObjectId;
                exist.ObjectType = task.ObjectType;
                exist.ObjectAction = task.ObjectAction;
                exist.Ref = task.Ref;
                exist.RootCause = task.RootCause;
                exist.Solution = task.Solution;

                exist.LastModifiedOnDate = DateTime.Now;
                if (actorId is not null)
                {
                    exist.LastModifiedByUserId = actorId;
                }

                // exist is already tracked. Update marks all its columns as modified.
                _dbContext.Tasks.Update(exist);

                updatedTasks.Add(exist);

                #endregion
            }

            // Metadata and ACL are handled for inserted and updated tasks alike, before the
            // commit.
            await SaveMetadataAsync(applicationId, "PmTask", updatedTasks);
            await SaveAclObjectAsync(applicationId, "PmTask", updatedTasks);

            // One commit for the whole batch, so the inserts and updates of all tasks are saved by
            // the same call.
            await _dbContext.SaveChangesAsync();

            if (reorder && isReorder)
            {
                // Projects are taken from the input tasks, one job per distinct ProjectId. A null
                // ProjectId gives a job that does nothing.
                foreach (var projectId in tasks.Select(x => x.ProjectId).Distinct())
                {
                    BackgroundJob.Enqueue(() => ReorderTasks(applicationId, projectId));
                }
            }

            // Evicts the id key and the current code key of every saved task.
            foreach (var task in updatedTasks)
            {
                InvalidCache(applicationId, task);
            }

            return updatedTasks;
        }

        public virtual async Task<PmTask> PatchUpdateAsync(Guid applicationId, TaskPatchRequestModel task, Guid? actorId)
        {
            // Single-item form of the batch patch with ignoreIfNotExist false and reordering on.
            return (await PatchUpdateAsync(applicationId, new[] { task }, actorId)).FirstOrDefault();
        }

        public virtual async Task<IEnumerable<PmTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, Guid? actorId)
        {
            // Defaults: missing tasks are created, and reordering is on.
            return await PatchUpdateAsync(applicationId, tasks, false, true, actorId);
        }

        public virtual async Task<IEnumerable<PmTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool ignoreIfNotExist, Guid? actorId)
        {
            return await PatchUpdateAsync(applicationId, tasks, ignoreIfNotExist, true, actorId);
        }

        /// <summary>
        /// Partial update: only non-null input fields are copied, so a patch cannot clear a field
        /// to null. Tasks that are missing are created or skipped depending on ignoreIfNotExist.
        /// </summary>
        public virtual async Task<IEnumerable<PmTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool ignoreIfNotExist, bool reorder, Guid? actorId)
        {
            var updatedTasks = new List<PmTask>();
            bool needsReorder = false;

            foreach (var task in tasks)
            {
                PmTask exist = null;
                bool createNew = false;

                #region ### Validates ###

                // No Id means a new task unless missing tasks are to be ignored, in which case the
                // item is skipped.
                if (!task.Id.HasValue || task.Id == Guid.Empty)
                {
                    if (ignoreIfNotExist)
                    {
                        continue;
                    }

                    task.Id = Guid.NewGuid();
                    createNew = true;
                }
                else
                {
                    // Tracked load, so later edits and Update apply to this instance.
                    exist = await _dbContext.Tasks.FirstOrDefaultAsync(x => 
                        x.ApplicationId == applicationId && 
                        x.Id == task.Id);
                }

                // Covers both a generated Id and a given Id with no stored row. The patch model is
                // mapped into a new PmTask.
                if (exist is null)
                {
                    if (ignoreIfNotExist)
                    {
                        continue;
                    }

                    createNew = true;

                    exist = task.AutoMap<TaskPatchRequestModel, PmTask>();

                    if (actorId is not null)
                    {
                        exist.CreatedByUserId = actorId;
                    }

                    // Creation time is set only for new tasks. Existing rows keep their
                    // CreatedOnDate.
                    exist.CreatedOnDate = DateTime.Now;
                }

                #endregion

                // Forced for new and existing tasks, so the patch cannot move a task to another
                // application.
                exist.ApplicationId = applicationId;

                #region ### Sinh ma ###

                // Runs for new tasks and also for stored tasks whose Code is empty. Unlike
                // SaveAsync, the project-first attempt is skipped and the fallback is used
                // directly.
                if (string.IsNullOrEmpty(exist.Code))
                {
                    var sequenceCode = "PER";
                    var sequenceId = applicationId;
                    var sequenceName = "Unknown";

                    // Uses the ProjectId from the patch, not the stored one, so patching an
                    // existing project task without ProjectId draws from the application-wide
                    // sequence.
                    var project = _dbContext.Projects.Find(task.ProjectId);
                    if (project is not null)
                    {
                        sequenceId = project.Id;
                        sequenceCode = project.Code;
                        sequenceName = project.Name;
                    }
                    
                    var nextTaskCode = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                    if (nextTaskCode is null)
                    {
                        // Create new sequence
                        await CreateNewSequenceIfNeeded(applicationId, sequenceId, sequenceCode, sequenceName);

                        // A second null leaves Code empty, and the task is still saved.
                        nextTaskCode = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                    }

                    if (nextTaskCode is not null)
                    {
                        exist.Code = nextTaskCode.Value;
                    }
                }
                #endregion

                #region ### Update ###

                // From here on a null or absent patch value means "leave unchanged".
                if (task.Name is not null)
                {
                    exist.Name = task.Name;
                }

                if (task.Description is not null)
                {
                    exist.Description = task.Description;
                }

                if (task.Type is not null)
                {
                    exist.Type = task.Type;
                }

                if (task.ManagementObj is not null)
                {
                    exist.ManagementObj = task.ManagementObj;
                }

                if (task.OwnerObj is not null)
                {
                    exist.OwnerObj = task.OwnerObj;
                }

                if (task.SupervisorObj is not null)
                {
                    exist.SupervisorObj = task.SupervisorObj;
                }

                if (task.CoordinatorObj is not null)
                {
                    exist.CoordinatorObj = task.CoordinatorObj;
                }

                if (task.AssigneeObj is not null)
                {
                    exist.AssigneeObj = task.AssigneeObj;
                }

                if (task.ViewerObj is not null)
                {
                    exist.ViewerObj = task.ViewerObj;
                }

                if (task.ProjectId.HasValue)
                {
                    exist.ProjectId = task.ProjectId;
                }

                // Only a parent that differs from the stored one flags a reorder. For new tasks
                // the mapped ParentId is compared with itself.
                if (task.ParentId.HasValue)
                {
                    // update order
                    if (task.ParentId.Value != exist.ParentId)
                    {
                        exist.ParentId = task.ParentId;

                        needsReorder = true;
                    }
                }

                if (task.EstimateFromDate.HasValue)
                {
                    exist.EstimateFromDate = task.EstimateFromDate.Value;
                }

                if (task.FromDate.HasValue)
                {
                    exist.FromDate = task.FromDate.Value;
                }

                if (task.ToDate.HasValue)
                {
                    exist.ToDate = task.ToDate.Value;
                }

                if (task.FinishDate.HasValue)
                {
                    exist.FinishDate = task.FinishDate.Value;
                }

                if (task.ActualTime.HasValue)
                {
                    exist.ActualTime = task.ActualTime;
                }

                if (task.EstimateTime.HasValue)
                {
                    exist.EstimateTime = task.EstimateTime;
                }

                if (task.Order.HasValue)
                {
                    exist.Order = task.Order.Value;
                }

                if (task.LabelsObjs is not null)
                {
                    exist.LabelsObjs = task.LabelsObjs;
                }

                if (task.StatusObj.HasValue)
                {
                    exist.StatusObj = task.StatusObj.Value;
                }

                if (task.WorkflowStatus.HasValue)
                {
                    exist.WorkflowStatus = task.WorkflowStatus.Value;
                }

                if (task.PriorityObj.HasValue)
                {
                    exist.PriorityObj = task.PriorityObj.Value;
                }

                // The patch's AclObject is written into ACLObject, not the raw ACL field that
                // SaveAsync copies.
                if (task.AclObject is not null)
                {
                    exist.ACLObject = task.AclObject;
                }

                if (task.MetaContentType is not null)
                {
                    exist.MetaContentType = task.MetaContentType;
                }

                if (task.MetadataContentObjs is not null)
                {
                    exist.MetadataContentObjs = task.MetadataContentObjs;
                }

                // RootCause and Solution ignore blank strings as well as null, so they cannot be
                // cleared through a patch.
                if (!string.IsNullOrWhiteSpace(task.RootCause))
                {
                    exist.RootCause = task.RootCause;
                }
                if (!string.IsNullOrWhiteSpace(task.Solution))
                {
                    exist.Solution = task.Solution;
                }

                // Tree bounds and level can be set directly. A later ReorderTasks run for the
                // project may overwrite them.
                if (task.CLeft.HasValue)
                {
                    exist.c_left = task.CLeft;
                }

                if (task.CRight.HasValue)
                {
                    exist.c_right = task.CRight;
                }
                
                if (task.CLevel.HasValue)
                {
                    exist.c_level = task.CLevel;
                }

                if (task.ObjectId.HasValue)
                {
                    exist.ObjectId = task.ObjectId;
                }

                if (task.ObjectType is not null)
                {
                    exist.ObjectType = task.ObjectType;
                }

                if (task.ObjectAction is not null)
                {
                    exist.ObjectAction = task.ObjectAction;
                }
                
                // Modified time is stamped even when no field changed.
                exist.LastModifiedOnDate = DateTime.Now;

                if (actorId is not null)
                {
                    exist.LastModifiedByUserId = actorId;
                }

                //update array
                updatedTasks.Add(exist);

                // New tasks are added and stored ones updated, so the two are distinguished by
                // createNew rather than by looking the task up again.
                if (createNew)
                {
                    _dbContext.Tasks.Add(exist);
                }
                else
                {
                    _dbContext.Tasks.Update(exist);
                }

                #endregion
            }

            // Unlike SaveAsync, no metadata or ACL helper runs before this commit.
            await _dbContext.SaveChangesAsync();

            //reorder
            if (reorder && needsReorder)
            {
                // Jobs are enqueued only when at least one saved task has a project. A null among
                // the distinct ids still gets a job that returns at once.
                if (updatedTasks.Any(x => x.ProjectId.HasValue))
                {
                    foreach (var projectId in updatedTasks.Select(x => x.ProjectId).Distinct())
                    {
                        BackgroundJob.Enqueue(() => ReorderTasks(applicationId, projectId));
                    }
                }
            }

            // Runs after the commit, so a failed save leaves the cache as it was.
            foreach (var task in updatedTasks)
            {
                InvalidCache(applicationId, task);
            }

            return updatedTasks;
        }

        
        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            // Defaults to reordering the affected projects.
            return await DeleteManyAsync(applicationId, deleteIds, true);
        }

        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder)
        {
            // Ids that don't exist or belong to another application are skipped. An empty array
            // yields an empty result and nothing is enqueued.
            var deletedTasks = await _dbContext.Tasks //Change to use 2 step
                .Where(p => p.ApplicationId == applicationId && deleteIds.Contains(p.Id))
                .ToListAsync();

            // Loaded with tracking, so these entities are deleted directly in one commit.
            _dbContext.Tasks.RemoveRange(deletedTasks);
            await _dbContext.SaveChangesAsync();

            // Deferred query, only enumerated inside the reorder loop. It includes null when a
            // deleted task had no project.
            var projectIds = deletedTasks.Select(x => x.ProjectId).Distinct();

            if (reorder)
            {
                foreach (var projectId in projectIds)
                {
                    BackgroundJob.Enqueue(() => ReorderTasks(applicationId, projectId));
                }
            }

            // Uses the loaded copies, so both the id and code keys of each deleted task are
            // evicted.
            foreach (var task in deletedTasks)
            {
                InvalidCache(applicationId, task);
            }

            return deletedTasks;
        }

        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes)
        {
            return await DeleteManyAsync(applicationId, taskCodes, true);
        }

        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes, bool reorder)
        {
            // Matches on exact Code within the application. Unknown codes are ignored, and a code
            // shared by several tasks deletes them all.
            var deletedTasks = await _dbContext.Tasks //Change to use 2 step
                .Where(p => p.ApplicationId == applicationId && taskCodes.Contains(p.Code))
                .ToListAsync();

            _dbContext.Tasks.RemoveRange(deletedTasks);
            await _dbContext.SaveChangesAsync();

            var projectIds = deletedTasks.Select(x => x.ProjectId).Distinct();

            if (reorder)
            {
                foreach (var projectId in projectIds)
                {
                    BackgroundJob.Enqueue(() => ReorderTasks(applicationId, projectId));
                }
            }

            foreach (var task in deletedTasks)
            {
                InvalidCache(applicationId, task);
            }

            return deletedTasks;
        }

        #endregion

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task ReorderTasks(Guid applicationId, Guid? projectId)
        {
            // Tasks without a project are never reordered.
            if (projectId is null)
            {
                return;
            }

            #region ### Use Dapper ###

            // Runs on the context's own connection through Dapper, which opens a closed connection
            // for the call and closes it afterwards.
            var conn = _dbContext.Database.GetDbConnection();
            var command = "TaskReorder";

            // Only the project id is passed. The procedure receives no application id.
            var parameters = new { projectId = projectId.Value };

            await conn.ExecuteAsync(command,
                parameters,
                commandType: System.Data.CommandType.StoredProcedure);
            // Reloaded after the procedure so every task of the project is evicted and the next
            // FindAsync reads the procedure's results. This query filters only by project.
            var tasks = await _dbContext.Tasks.AsNoTracking().Where(x => x.ProjectId == projectId).ToListAsync();
            tasks.ForEach(x => InvalidCache(applicationId, x));

            #endregion
        }

        /// <summary>
        /// Creates a sequence whose id is the project or application id, so the retry in the
        /// callers looks it up by that same id.
        /// </summary>
        protected async Task CreateNewSequenceIfNeeded(Guid applicationId, Guid sequenceId, string sequenceCode, string sequenceName)
        {
            // All exceptions are swallowed. The caller's retry of GetNextSequenceById decides
            // whether a code is obtained.
            try
            {
                // Prefix is the code plus a dash, numbering starts at 1 with step 1 and padding 4.
                // The final code format is produced by the sequence service.
                var sequence = new Sequence()
                {
                    Id = sequenceId,
                    Code = sequenceCode,
                    IsActive = true,
                    Prefix = sequenceCode + "-",
                    Name = sequenceName,
                    Implementation = "standard",
                    NumberIncrement = 1,
                    NumberNext = 1,
                    Padding = 4
                };

                await _sequenceService.SaveAsync(applicationId, sequence);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Both keys are removed because FindAsync and FindByCodeAsync cache the same task under
        /// different keys.
        /// </summary>
        private void InvalidCache(Guid applicationId, PmTask task)
        {
            var cacheKey = BuildCacheKey(applicationId, task.Id);
            _cacheService.Remove(cacheKey);
            
            cacheKey = BuildCacheKey(applicationId, task.Code);
            _cacheService.Remove(cacheKey);
        }

        protected string BuildCacheKey(Guid applicationId, Guid id)
        {
            return $"{CachePrefix}{applicationId}{id}";
        }

        protected string BuildCacheKey(Guid applicationId, string code)
        {
            return $"{CachePrefix}{applicationId}{code}";
        }

        #region ### Query ###

        /// <summary>
        /// Builds the shared list query: a raw SQL select filtered by application and optional
        /// metadata conditions, a projection that leaves out large text fields unless asked for,
        /// then LINQ filters from q.
        /// </summary>
        private IQueryable<PmTask> BuildQuery(Guid applicationId, TaskQueryModel q)
        {
            IQueryable<PmTask> query;

            var metadataValues = new Dictionary<string, object>();
            // The application id is always sent as a SQL parameter, never inlined into the SQL
            // text.
            metadataValues.TryAdd("@ApplicationId", applicationId.ToString());

            // Only the table name and the column list are put into the SQL string. Values go
            // through metadataValues.
            var rawSql =
                $"SELECT {BuildSelectAllColumnsTask()} " +
                $"FROM {PmTaskTableName} " +
                "WHERE [ApplicationId] = @ApplicationId";

            //===
            if (q.MetaDataQueries is not null && q.MetaDataQueries.Count > 0)
            {
                // Adds its own parameters to metadataValues and returns the matching SQL
                // condition. An empty condition adds no metadata filter.
                var metadataCondition = q.BuildMetadataQuery<PmTask>(metadataValues);
                if (!string.IsNullOrEmpty(metadataCondition))
                {
                    // Rows without metadata are excluded whenever a metadata condition is applied.
                    rawSql += " AND [MetadataContent] IS NOT NULL AND " + metadataCondition;
                }
            }
            //===

            query = _dbContext.Tasks
                .FromSqlRaw(rawSql, metadataValues.ConvertToSqlParameters())
                .Select(x => new PmTask
                {
                    Id = x.Id, 
                    Code = x.Code,
                    Name = x.Name,
                    Type = x.Type,
                    ActualTime = x.ActualTime,
                    Assignee = x.Assignee,
                    Coordinator = x.Coordinator,
                    Management = x.Management,
                    Supervisor = x.Supervisor,
                    CreatedByUserId = x.CreatedByUserId,
                    ACL = x.ACL,
                    c_left = x.c_left,
                    c_right = x.c_right,
                    c_level = x.c_level,
                    CreatedOnDate = x.CreatedOnDate,
                    Description = q.GetDescription == true ? x.Description : null,
                    EstimateFromDate = x.EstimateFromDate,
                    EstimateTime = x.EstimateTime,
                    FinishDate = x.FinishDate,
                    FromDate = x.FromDate,
                    Labels = q.GetLabelsObjs == true ? x.Labels : null,
                    LastModifiedByUserId = x.LastModifiedByUserId,
                    LastModifiedOnDate = x.LastModifiedOnDate,
                    MetaContentType = x.MetaContentType,
                    MetadataContent = x.MetadataContent,
                    ObjectAction = x.ObjectAction,
                    ObjectId = x.ObjectId,
                    ObjectType = x.ObjectType,
                    Order = x.Order,
                    Owner = x.Owner,
                    ParentId = x.ParentId,
                    ParentType = x.ParentType,
                    Priority = x.Priority,
                    ProjectId = x.ProjectId,
                    Rank = x.Rank,
                    Ref = x.Ref,
                    RootCause = q.GetRootCause == true ? x.RootCause : null, 
                    Solution =  q.GetSolution == true ? x.Solution : null,
                    Status = x.Status,
                    ToDate = x.ToDate,
                    Viewer = x.Viewer,
                    Weight = x.Weight,
                    WorkflowStatus = x.WorkflowStatus,
                    Attachment = x.Attachment,
                    ApplicationId = x.ApplicationId
                });

            // Set on q before BuildGetAllQuery, which receives the application id only through q.
            q.ApplicationId = applicationId;
            query = BuildGetAllQuery(query, q);

            // A non-empty ProjectIds list takes precedence, and ProjectId is then ignored. Tasks
            // with a null project never match the list filter.
            if (q.ProjectIds is not null && q.ProjectIds.Any())
            {
                query = query.Where(x => x.ProjectId != null && q.ProjectIds.Contains(x.ProjectId.Value));
            }
            else if (q.ProjectId != null)
            {
                query = query.Where(x => x.ProjectId.Equals(q.ProjectId));
            }

            if (q.Types is not null && q.Types.Count > 0)
            {
                // Types are combined with OR, e.g. Types ["bug","story"] keeps tasks whose Type is
                // either value.
                var predicateBuilder = PredicateBuilder.New<PmTask>();

                foreach (var type in q.Types)
                {
                    predicateBuilder.Or(x => x.Type.Equals(type));
                }

                query = query.Where(predicateBuilder);
            }
            
            // Keeps only tasks not linked to any object. Combined with ObjectId below, that
            // returns nothing.
            if (q.IsUnlinked)
            {
                query = query.Where(x => x.ObjectId == null);
            }

            if (q.ObjectId is not null)
            {
                query = query.Where(x => x.ObjectId.Equals(q.ObjectId.Value));
            }

            if (!string.IsNullOrEmpty(q.ObjectType))
            {
                query = query.Where(x => x.ObjectType.Equals(q.ObjectType));
            }

            if (!string.IsNullOrEmpty(q.ObjectAction))
            {
                query = query.Where(x => x.ObjectAction.Equals(q.ObjectAction));
            }

            // RefType and RefAction filter the same columns as ObjectType and ObjectAction, so
            // when both pairs are set both values must be equal for any row to match.
            if (!string.IsNullOrWhiteSpace(q.RefType))
            {
                query = query.Where(x => x.ObjectType.Equals(q.RefType));
            }

            if (!string.IsNullOrWhiteSpace(q.RefAction))
            {
                query = query.Where(x => x.ObjectAction.Equals(q.RefAction));
            }

            return query;
        }
        
        #endregion
    }
}
