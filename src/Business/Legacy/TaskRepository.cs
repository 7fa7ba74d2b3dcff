/*
 * Stores and queries project-management tasks for one application at a time, keeping a cache of
 * single tasks by id and by code and a nested-set tree layout (c_left, c_right, c_level) per
 * project. Reads go through FindAsync or FindByCodeAsync, which fill the cache from the database
 * on a miss. List, ancestor and descendant queries find ids first and then load each task through
 * that cache. Each write path saves to the database first, then removes the cache entries of the
 * tasks it touched, and, when reordering is on, enqueues a Hangfire ReorderTasks job per affected
 * project. ReorderTasks recomputes the tree fields of one project and writes them back through
 * PatchUpdateAsync; those patches carry no parent, so they do not queue another reorder. New tasks
 * take their code from a sequence keyed by project id, or by application id when no project is
 * found, and that sequence is created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Extensions;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Services.Cache;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.BaseService.Business.Interfaces;
using GALREVAN.BaseService.Entities;
using GALREVAN.ProjectManagement.Business.Configs;

namespace GALREVAN.ProjectManagement.Business
{
    /// <summary>
    /// BuildSearchQuery and BuildGetAllQuery come from PMBaseRepository, which also receives the
    /// configuration and the status-by-date settings passed to this constructor.
    /// </summary>
    public class TaskRepository : PMBaseRepository, ITaskRepository
    {
        /// <summary>
        /// Start of every cache key built here; id keys, code keys and the application-wide key all
        /// share it, and the parts after it are joined with no separator.
        /// </summary>
        private const string CachePrefix = "task-";
        private readonly ProjectMngDbContext _dbContext;
        private readonly ICacheService _cacheService;
        private readonly ISequenceService _sequenceService;

        public TaskRepository(ProjectMngDbContext dataContext,
            ICacheService cacheService,
            ISequenceService sequenceService,
            IConfiguration configuration, StatusByDateSettings statusByDateSettings) : base(configuration, statusByDateSettings)
        {
            this._dbContext = dataContext;
            this._cacheService = cacheService;
            this._sequenceService = sequenceService;
        }

        /// <summary>
        /// Forces the page size to 9999 and returns only the content of the page the query asks
        /// for, page 1 if none, so at most 9999 tasks come back; the caller's query model keeps
        /// that page size afterwards.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> ListAllAsync(Guid applicationId, TaskQueryModel q)
        {
            q.PageSize = 9999;

            return (await this.GetAllAsync(applicationId, q)).Content;
        }

        /// <summary>
        /// Builds the query in a fixed order: an optional raw-SQL metadata search, the shared
        /// filters, then project, id, type, object and reference filters, and last the sort, before
        /// paging.
        /// </summary>
        public virtual async Task<Pagination<PMTask>> GetAllAsync(Guid applicationId, TaskQueryModel q)
        {
            // Missing paging values default to page 1 of 20 items; values already set, such as the
            // 9999 from ListAllAsync, are kept.
            q.PageSize = q.PageSize ?? 20;
            q.CurrentPage = q.CurrentPage ?? 1;

            IQueryable<PMTask> pQuery;
            // With metadata queries the base set comes from the SQL text and parameters made by
            // BuildSearchQuery; EF Core wraps that SQL as a subquery when the application filter
            // and later LINQ filters are composed onto it.
            if (q.MetaDataQueries != null && q.MetaDataQueries.Count > 0)
            {
                var rawSQL = BuildSearchQuery(q, "PMTask");
                pQuery = _dbContext.Tasks.FromSqlRaw(rawSQL.SqlClause ?? "", rawSQL.Parameters.ToArray())
                    .Where(x => x.ApplicationId == applicationId);
            }
            else
            {
                pQuery = _dbContext.Tasks.Where(x => x.ApplicationId == applicationId);
            }

            // ApplicationId is set on the model before BuildGetAllQuery sees it, so the shared
            // filters can rely on it.
            q.ApplicationId = applicationId;
            pQuery = this.BuildGetAllQuery(pQuery, q);
            
            // A non-empty ProjectIds list wins, and ProjectId is then ignored; tasks with no
            // project never match the list.
            if (q.ProjectIds != null && q.ProjectIds.Any())
            {
                pQuery = pQuery.Where(x => x.ProjectId != null && q.ProjectIds.Contains(x.ProjectId.Value));
            }
            else
            {
                if (q.ProjectId != null)
                    pQuery = pQuery.Where(x => x.ProjectId.Equals(q.ProjectId));
            }

            // ListId limits the result to the given task ids; an empty list adds no filter instead
            // of returning nothing.
            if (q.ListId != null && q.ListId.Any())
                pQuery = pQuery.Where(x => q.ListId.Contains(x.Id));

            // Types are OR-ed into one predicate, e.g. Types [A, B] becomes Type == A || Type ==
            // B; an empty list skips the filter.
            if (q.Types != null && q.Types.Count > 0)
            {
                var builder = PredicateBuilder.New<PMTask>();
                foreach (var type in q.Types)
                {
                    builder.Or(x => x.Type.Equals(type));
                }

                pQuery = pQuery.Where(builder);

            }

            // IsUnlinked keeps only tasks with no ObjectId, so combining it with the ObjectId
            // filter below matches nothing.
            if (q.IsUnlinked)
                pQuery = pQuery.Where(x => !x.ObjectId.HasValue);

            if (q.ObjectId != null)
                pQuery = pQuery.Where(x => x.ObjectId.Equals(q.ObjectId.Value));
            if (!string.IsNullOrEmpty(q.ObjectType))
                pQuery = pQuery.Where(x => x.ObjectType.Equals(q.ObjectType));
            if (!string.IsNullOrEmpty(q.ObjectAction))
                pQuery = pQuery.Where(x => x.ObjectAction.Equals(q.ObjectAction));

            // RefType and RefAction filter the same ObjectType and ObjectAction columns as the two
            // checks above, so when both pairs are set with different values no task matches.
            if (!string.IsNullOrWhiteSpace(q.RefType))
            {
                pQuery = pQuery.Where(x => x.ObjectType.Equals(q.RefType));
            }

            if (!string.IsNullOrWhiteSpace(q.RefAction))
            {
                pQuery = pQuery.Where(x => x.ObjectAction.Equals(q.RefAction));
            }
            
            var sortBy = string.Empty;
            // An empty sort or -LastModifiedOnDate is replaced by ordering on ProjectId and then
            // newest FromDate first, and an empty sort key goes to GetPagedAsync; any other sort
            // string is passed on unchanged.
            if (string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                pQuery = pQuery.OrderBy(x => x.ProjectId).ThenByDescending(x => x.FromDate); 
            }
            else
            {
                sortBy = q.Sort;
            }

            return await pQuery.GetPagedAsync(q.CurrentPage.Value, q.PageSize.Value, sortBy);
        }

        /// <summary>
        /// Cache-aside lookup: GetOrCreate returns the task stored under the id key, or runs the
        /// query on a miss and stores its result.
        /// </summary>
        public virtual async Task<PMTask> FindAsync(Guid applicationId, Guid taskId)
        {
            var cacheKey = BuildCacheKey(applicationId, taskId);
            var cacheItem = await _cacheService.GetOrCreate(
            cacheKey,
            async () =>
            {
                return await _dbContext.Tasks.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == taskId);
            });

            return cacheItem;
        }

        public virtual async Task<PMTask> FindByCodeAsync(Guid applicationId, string code)
        {
            // Blank or whitespace codes return null before any cache key is built or any query
            // runs.
            if (string.IsNullOrWhiteSpace(code))
                return null;

            var cacheKey = BuildCacheKey(applicationId, code);
            var cacheItem = await _cacheService.GetOrCreate(
            cacheKey,
            async () =>
            {
                return await _dbContext.Tasks.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Code.Equals(code));
            });

            return cacheItem;
        }

        /// <summary>
        /// Nested-set ancestor query: a task is an ancestor when its interval encloses the child's.
        /// For example, a parent with c_left 1 and c_right 6 encloses a child with 2 and 3. Because
        /// the bounds compare with equality, the child itself is in the result. Returns null when
        /// no id is given or the child is not found.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>?> GetAncestorsAsync(Guid applicationId, Guid? childId)
        {
            if (!childId.HasValue)
                return null;
            
            var child = await this.FindAsync(applicationId, childId.Value);
            if (child is null)
                return null;

            // Only tasks of the child's own project are compared, since ReorderTasks numbers each
            // project separately.
            var ids = await _dbContext.Tasks.Where(x => x.ApplicationId == applicationId
                    && x.c_left <= child.c_left && x.c_right >= child.c_right
                    && x.ProjectId == child.ProjectId
                    )
                .Select(x => x.Id)
                .ToListAsync();

            // Each id is loaded again through FindAsync, one cache lookup or query per id.
            return await this.ListByListIdsAsync(applicationId, ids);
        }

        /// <summary>
        /// Mirror of GetAncestorsAsync: descendants lie inside the parent's interval, and the
        /// parent itself is included because the bounds compare with equality.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>?> GetDescendentsAsync(Guid applicationId, Guid? parentId)
        {
            if (!parentId.HasValue)
                return null;

            var parent = await this.FindAsync(applicationId, parentId.Value);
            if (parent is null)
                return null;
            
            var ids = await _dbContext.Tasks.Where(x => x.ApplicationId == applicationId
                    && x.c_left >= parent.c_left && x.c_right <= parent.c_right
                    && x.ProjectId == parent.ProjectId
                    )
                .Select(x => x.Id)
                .ToListAsync();

            return await this.ListByListIdsAsync(applicationId, ids);
        }

        /// <summary>
        /// Direct children only, matched by ParentId and read straight from the database without
        /// the cache.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> ListByParentTaskAsync(Guid applicationId, Guid taskId)
        {
            return await _dbContext.Tasks.Where(x => x.ApplicationId == applicationId
                    && x.ParentId == taskId)
                .ToListAsync();
        }

        /// <summary>
        /// Loads untracked tasks of one project. A null projectId selects the tasks with no
        /// project, where a null or an empty ProjectId both count; this is the set ReorderTasks
        /// numbers for a null project.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> ListByProjectAsync(Guid applicationId, Guid? projectId)
        {
            if (projectId.HasValue)
            {
                return await _dbContext.Tasks.AsNoTracking()
                    .Where(x => x.ApplicationId == applicationId && x.ProjectId == projectId)
                    .ToListAsync();
            }

            return await _dbContext.Tasks.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && (x.ProjectId == null || x.ProjectId == Guid.Empty))
                .ToListAsync();
        }

        /// <summary>
        /// Loads tasks one by one through FindAsync and keeps the input order. Empty ids are
        /// skipped and ids with no task are dropped without error, so the result can be shorter
        /// than the input.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> ListByListIdsAsync(Guid applicationId, IEnumerable<Guid> taskIds)
        {
            var res = new List<PMTask>();
            foreach (var taskId in taskIds.Where(x => x != Guid.Empty))
            {
                var task = await this.FindAsync(applicationId, taskId);
                if (task is not null)
                    res.Add(task);
            }

            return res;
        }

        public virtual async Task<PMTask> DeleteAsync(Guid applicationId, Guid taskId)
        {
            // Deletes by id with reordering on.
            return await DeleteAsync(applicationId, taskId, true);
        }

        /// <summary>
        ///  Delete a task Id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="taskId"></param>
        /// <param name="reorder"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public virtual async Task<PMTask> DeleteAsync(Guid applicationId, Guid taskId, bool reorder)
        {
            // The task is read from the context rather than the cache, so the removed entity is
            // tracked; a missing task throws ArgumentException with TaskNotFound.
            var task = await _dbContext.Tasks.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == taskId);
            if (task is null)
                throw new ArgumentException("TaskNotFound");

            _dbContext.Tasks.RemoveRange(task);
            await _dbContext.SaveChangesAsync();
            // Cache entries are cleared only after SaveChangesAsync returns, so a failed save
            // leaves them in place.
            this.InvalidCache(applicationId, task);

            if (reorder)
            {
                // Hangfire stores the method call and its arguments and runs it later, outside
                // this call, with the deleted task's ProjectId, which may be null.
                BackgroundJob.Enqueue(() => this.ReorderTasks(applicationId, task.ProjectId));
            }

            return task;
        }

        /// <summary>
        /// DeleteAsync PMTask by code
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="taskCode"></param>
        /// <returns></returns>
        public virtual async Task<PMTask> DeleteAsync(Guid applicationId, string taskCode)
        {
            // Deletes by code with reordering on.
            return await DeleteAsync(applicationId, taskCode, true);
        }

        /// <summary>
        /// DeleteAsync PMTask by code
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="taskCode"></param>
        /// <param name="reorder"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public virtual async Task<PMTask> DeleteAsync(Guid applicationId, string taskCode, bool reorder)
        {
            // Unlike the id variant, the task comes from FindByCodeAsync and may be a cached
            // instance; RemoveRange attaches such an entity to the context as deleted. A blank or
            // unknown code throws ArgumentException.
            var task = await FindByCodeAsync(applicationId, taskCode);
            if (task is null)
                throw new ArgumentException("TaskNotFound");

            _dbContext.Tasks.RemoveRange(task);
            await _dbContext.SaveChangesAsync();
            this.InvalidCache(applicationId, task);

            if (reorder)
            {
                BackgroundJob.Enqueue(() => this.ReorderTasks(applicationId, task.ProjectId));
            }

            return task;
        }

        public virtual async Task<PMTask> SaveAsync(Guid applicationId, PMTask task, Guid actorId)
        {
            // Saves one task through the batch path with reordering on and returns the single
            // entity the batch produced for it.
            var item = await this.SaveAsync(applicationId, new[] { task }, actorId: actorId);
            return item.FirstOrDefault();
        }

        public virtual async Task<IEnumerable<PMTask>> SaveAsync(Guid applicationId, IEnumerable<PMTask> tasks, Guid? actorId)
        {
            // Batch save with reordering on.
            return await this.SaveAsync(applicationId, tasks, true, actorId);
        }

        /// <summary>
        /// Full save: a task is inserted when no stored task has its Id; otherwise each listed
        /// field of the stored task is overwritten, null values included. All changes are written
        /// by one SaveChangesAsync after the loop, and only then are reorders queued and cache
        /// entries cleared.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> SaveAsync(Guid applicationId, IEnumerable<PMTask> tasks, bool reorder, Guid? actorId)
        {
            var updatedTasks = new List<PMTask>();

            var isReorder = false;
            foreach (var task in tasks)
            {
                // The lookup queries the database each time, so tasks added earlier in this loop
                // are not visible to it yet.
                var exist = await _dbContext.Tasks.FirstOrDefaultAsync(x =>
                            x.ApplicationId == applicationId && x.Id == task.Id);

                if (exist is null)
                {
                    // New tasks keep an Id the caller supplied; only an empty Id is replaced.
                    if (task.Id.Equals(Guid.Empty))
                    {
                        task.Id = Guid.NewGuid();
                    }

                    // A task with a project first asks for the next value of the sequence whose id
                    // is the project id. A non-null answer overwrites any code the caller sent,
                    // and a null answer leaves the code as it was.
                    if (task.ProjectId != null)
                    {
                        var nextIDResult = await _sequenceService.GetNextSequenceById(applicationId, task.ProjectId.Value);
                        if(nextIDResult != null)
                            task.Code = nextIDResult.Value;
                    }

                    // Fallback when no code is set yet: the sequence is keyed by the project when
                    // it exists, otherwise by the application id with code PER and name Unknown. A
                    // missing sequence is created once and queried again; if that also returns
                    // null, the code stays empty.
                    if (string.IsNullOrEmpty(task.Code))
                    {
                        var sequenceCode = "PER";
                        var sequenceId = applicationId;
                        var sequenceName = "Unknown";
                        var project = _dbContext.Projects.Find(task.ProjectId);
                        if (project != null)
                        {
                            sequenceId = project.Id;
                            sequenceCode = project.Code;
                            sequenceName = project.Name;
                        }
                        var nextSequence = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                        if(nextSequence == null)
                        {
                            await CreateNewSequenceIfNeeded(applicationId, sequenceId, sequenceCode, sequenceName);
                            nextSequence = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                        }

                        if (nextSequence != null)
                            task.Code = nextSequence.Value;
                    }

                    task.ApplicationId = applicationId;

                    // Timestamps use local DateTime.Now; user ids are set only when an actor is
                    // given.
                    task.CreatedOnDate = DateTime.Now;
                    if (actorId != null)
                        task.CreatedByUserId = actorId;

                    task.LastModifiedOnDate = DateTime.Now;
                    if (actorId != null)
                        task.LastModifiedByUserId = actorId.Value;

                    _dbContext.Tasks.Add(task);
                    updatedTasks.Add(task);
                    // Any insert marks the batch for reordering, so the new task gets tree values.
                    isReorder = true;

                    continue;
                }

                // Cache entries are removed here using the stored values, before Code is
                // overwritten; after the update, the code key would no longer point at the old
                // code.
                this.InvalidCache(applicationId, exist);
                exist.Code = task.Code;
                exist.Name = task.Name;
                exist.Description = task.Description;
                #region ObjectReference

                exist.Type = task.Type;
                #endregion

                exist.ManagementObj = task.ManagementObj;
                exist.OwnerObj = task.OwnerObj;
                exist.SupervisorObj = task.SupervisorObj;
                exist.CoordinatorObj = task.CoordinatorObj;
                exist.AssigneeObj = task.AssigneeObj;
                exist.ViewerObj = task.ViewerObj; 

                #region Hierarchies
                // ProjectId is always replaced, but ParentId only when a different non-null value
                // is sent, so this path cannot move a task to the root. A parent change marks the
                // batch for reordering; a project change alone does not.
                exist.ProjectId = task.ProjectId;
                if (task.ParentId != null && task.ParentId != exist.ParentId)
                {
                    exist.ParentId = task.ParentId;
                    isReorder = true;
                }

                #endregion

                #region Time, Task information
                exist.EstimateFromDate = task.EstimateFromDate;

                exist.FromDate = task.FromDate;
                exist.ToDate = task.ToDate;
                exist.FinishDate = task.FinishDate;
                exist.ActualTime = task.ActualTime;
                exist.EstimateTime = task.EstimateTime;
                exist.Order = task.Order;
                exist.LabelsObjs = task.LabelsObjs;
                exist.StatusObj = task.StatusObj;
                exist.WorkflowStatus = task.WorkflowStatus;
                exist.PriorityObj = task.PriorityObj;
                #endregion

                #region ACL and Capability
                exist.ACL = task.ACL;
                #endregion

                #region Meta Data
                exist.MetaContentType = task.MetaContentType;
                exist.MetadataContent = task.MetadataContent;
                exist.ObjectId = task.ObjectId;
                exist.ObjectType = task.ObjectType;
                exist.Ref = task.Ref;
                #endregion

                #region Task Information
                exist.RootCause = task.RootCause;
                exist.Solution = task.Solution;
                #endregion

                exist.LastModifiedOnDate = DateTime.Now;
                if (actorId != null)
                    exist.LastModifiedByUserId = actorId;

                // Update marks every property of the tracked entity as modified, so the whole row
                // is written.
                _dbContext.Tasks.Update(exist);
                updatedTasks.Add(exist);
            }

            await _dbContext.SaveChangesAsync();
            if (reorder && isReorder)
            {
                // Projects come from the input tasks with duplicates removed, and a null ProjectId
                // queues a reorder of the tasks with no project. Every project in the batch is
                // queued, not only the projects of the tasks that set the flag.
                var projectIds = tasks.Select(x => x.ProjectId).Distinct();
                foreach (var projectId in projectIds)
                {
                    BackgroundJob.Enqueue(() => this.ReorderTasks(applicationId, projectId));
                }
            }

            // Entries are cleared again after the save, which drops anything cached between the
            // first removal and the commit, along with the code keys of new and changed codes.
            foreach (var item in updatedTasks)
            {
                this.InvalidCache(applicationId, item);
            }
            return updatedTasks;
        }
        public virtual async Task<PMTask> PatchUpdateAsync(Guid applicationId, TaskPatchRequestModel task, Guid? actorId)
        {
            // Patches one task with the defaults: a missing task is created and reordering is on.
            var items = await PatchUpdateAsync(applicationId, new[] { task }, actorId);
            return items.FirstOrDefault();
        }

        public virtual async Task<IEnumerable<PMTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, Guid? actorId)
        {
            // ignoreIfNotExist is false and reorder is true.
            return await PatchUpdateAsync(applicationId, tasks, false, true, actorId);
        }

        public virtual async Task<IEnumerable<PMTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool ignoreIfNotExist, Guid? actorId)
        {
            // Reordering stays on; only ignoreIfNotExist is chosen by the caller.
            return await PatchUpdateAsync(applicationId, tasks, ignoreIfNotExist, true, actorId);
        }

        /// <summary>
        /// Partial update: a null or missing value in the request leaves the stored field
        /// unchanged, and only a ParentId change requests a reorder. With ignoreIfNotExist,
        /// requests with no Id or an unknown Id are skipped; without it, such requests create new
        /// tasks from the request.
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool ignoreIfNotExist, bool reorder, Guid? actorId)
        {
            var updatedTasks = new List<PMTask>();

            var needsReorder = false;

            foreach (var task in tasks)
            {
                PMTask? exist = null;
                var createNew = false;

                // A missing or empty Id gets a new Guid, so exist stays null and the task is built
                // from the request below.
                if (!task.Id.HasValue || task.Id == Guid.Empty)
                {
                    if (ignoreIfNotExist)
                        continue;
                    task.Id = Guid.NewGuid();
                    createNew = true;
                }
                else
                    exist = await _dbContext.Tasks.FirstOrDefaultAsync(x =>
                        x.ApplicationId == applicationId && x.Id == task.Id);

                if (exist is null)
                {
                    if (ignoreIfNotExist)
                        continue;

                    createNew = true;
                    // A new task starts as an AutoMap copy of the request, which already carries
                    // its Id, and gets its creation stamp here; the field copies below run on it
                    // as well.
                    exist = task.AutoMap<TaskPatchRequestModel, PMTask>();
                    if (actorId != null)
                        exist.CreatedByUserId = actorId;
                    exist.CreatedOnDate = DateTime.Now;
                }

                exist.ApplicationId = applicationId;
                // The project lookup uses the request's ProjectId, not the stored one. For
                // example, a patch without ProjectId for a stored task with an empty code draws
                // from the application-keyed sequence. There is no separate project-sequence step
                // first, as in SaveAsync.
                if(string.IsNullOrEmpty(exist.Code)) 
                {
                    var sequenceCode = "PER";
                    var sequenceId = applicationId;
                    var sequenceName = "Unknown";
                    var project = _dbContext.Projects.Find(task.ProjectId);
                    if (project != null)
                    {
                        sequenceId = project.Id;
                        sequenceCode = project.Code;
                        sequenceName = project.Name;

                    }
                    var nextSequence = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                    if (nextSequence == null)
                    {
                        await CreateNewSequenceIfNeeded(applicationId, sequenceId, sequenceCode, sequenceName);
                        nextSequence = await _sequenceService.GetNextSequenceById(applicationId, sequenceId);
                    }
                    if (nextSequence != null)
                        exist.Code = nextSequence.Value;
                }

                if (task.Name != null)
                {
                    exist.Name = task.Name;
                }

                if (task.Description != null)
                {
                    exist.Description = task.Description;
                }
                #region ObjectReference
                if (task.Type != null)
                {
                    exist.Type = task.Type;
                }
                #endregion
                if (task.ManagementObj != null)
                {
                    exist.ManagementObj = task.ManagementObj;
                }
                if (task.OwnerObj != null)
                {
                    exist.OwnerObj = task.OwnerObj;
                }
                if (task.SupervisorObj != null)
                {
                    exist.SupervisorObj = task.SupervisorObj;
                }
                if (task.CoordinatorObj != null)
                {
                    exist.CoordinatorObj = task.CoordinatorObj;
                }
                if (task.AssigneeObj != null)
                {
                    exist.AssigneeObj = task.AssigneeObj;
                }
                if (task.ViewerObj != null)
                {
                    exist.ViewerObj = task.ViewerObj;
                }
                #region Hierarchies
                if (task.ProjectId.HasValue)
                {
                    exist.ProjectId = task.ProjectId;
                }
                // As in SaveAsync, a missing ParentId cannot clear the parent; only a different
                // non-null parent sets needsReorder.
                if (task.ParentId.HasValue && task.ParentId != exist.ParentId)
                {
                    exist.ParentId = task.ParentId;
                    needsReorder = true;
                }
                #endregion

                #region Time, Task information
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
                if (task.LabelsObjs != null)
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
                #endregion

                #region ACL and Capability
                if (task.ACLObject is not null)
                {
                    exist.ACLObject = task.ACLObject;
                }
                #endregion

                #region Meta Data
                if (task.MetaContentType != null)
                {
                    exist.MetaContentType = task.MetaContentType;
                }
                if (task.MetadataContentObjs != null)
                {
                    exist.MetadataContentObjs = task.MetadataContentObjs;
                }
                #endregion 

                #region Task Information
                // Blank or whitespace RootCause and Solution are ignored, so a patch cannot clear
                // these two fields.
                if (!string.IsNullOrWhiteSpace(task.RootCause))
                {
                    exist.RootCause = task.RootCause;
                }
                if (!string.IsNullOrWhiteSpace(task.Solution))
                {
                    exist.Solution = task.Solution;
                }
                #endregion

                #region tree attribute
                // Tree fields can be written here; ReorderTasks relies on this to store its
                // computed c_left, c_right and c_level.
                if (task.c_left != null)
                {
                    exist.c_left = task.c_left;
                }

                if (task.c_right != null)
                {
                    exist.c_right = task.c_right;
                }

                if (task.c_level != null)
                {
                    exist.c_level = task.c_level;
                }
                #endregion

                exist.LastModifiedOnDate = DateTime.Now;
                if (actorId != null)
                    exist.LastModifiedByUserId = actorId;

                updatedTasks.Add(exist);

                // New tasks are added and existing ones marked as updated; nothing reaches the
                // database until the single SaveChangesAsync after the loop.
                if (createNew)
                {
                    _dbContext.Tasks.Add(exist);
                }
                else
                {
                    _dbContext.Tasks.Update(exist);
                }

                exist = null;

            }

            await _dbContext.SaveChangesAsync();
            if (reorder && needsReorder)
            {
                // Reorders are queued only if at least one patched task has a project; then each
                // distinct ProjectId is queued, null included. For example, tasks in project P
                // plus one with no project queue P and null, while a batch with no projects queues
                // nothing.
                if (updatedTasks.Any(x => x.ProjectId.HasValue))
                {
                    var projectIds = updatedTasks.Select(x => x.ProjectId).Distinct();
                    foreach (var projectId in projectIds)
                    {
                        BackgroundJob.Enqueue(() => this.ReorderTasks(applicationId, projectId));
                    }
                }
            }

            foreach (var item in updatedTasks)
            {
                // Cache entries are cleared after the save, using the final id and code of each
                // task.
                this.InvalidCache(applicationId, item);
            }
            return updatedTasks;
        }

        /// <summary>
        /// Delete an array of Ids
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            return await this.DeleteManyAsync(applicationId, deleteIds, true);
        }

        /// <summary>
        /// Delete an array of Ids
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder)
        {
            // Ids with no matching task in this application are ignored; an empty array deletes
            // nothing, queues no job and returns an empty list.
            var deletedTasks = await _dbContext.Tasks.Where(p => p.ApplicationId == applicationId && deleteIds.Contains(p.Id)).ToListAsync();
            _dbContext.Tasks.RemoveRange(deletedTasks);
            await _dbContext.SaveChangesAsync();

            // Projects are taken from the deleted rows, so one reorder is queued per distinct
            // project, null included.
            var projectIds = deletedTasks.Select(x => x.ProjectId).Distinct();

            if (reorder)
            {
                foreach (var projectId in projectIds)
                {
                    BackgroundJob.Enqueue(() => this.ReorderTasks(applicationId, projectId));
                }
            }

            foreach (var item in deletedTasks)
            {
                // The cache is cleared after the save, using the deleted rows' ids and codes.
                this.InvalidCache(applicationId, item);
            }

            return deletedTasks;
        }

        /// <summary>
        /// Delete an array of codes
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes)
        {
            return await this.DeleteManyAsync(applicationId, taskCodes, true);
        }

        /// <summary>
        /// Delete an array of codes
        /// </summary>
        public virtual async Task<IEnumerable<PMTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes, bool reorder)
        {
            // Same flow as the id variant, matched on Code; codes with no task are ignored.
            var deletedTasks = await _dbContext.Tasks.Where(p => p.ApplicationId == applicationId && taskCodes.Contains(p.Code)).ToListAsync();
            _dbContext.Tasks.RemoveRange(deletedTasks);
            await _dbContext.SaveChangesAsync();

            var projectIds = deletedTasks.Select(x => x.ProjectId).Distinct();

            if (reorder)
            {
                foreach (var projectId in projectIds)
                {
                    BackgroundJob.Enqueue(() => this.ReorderTasks(applicationId, projectId));
                }
            }

            foreach (var item in deletedTasks)
            {
                this.InvalidCache(applicationId, item);
            }

            return deletedTasks;
        }

        /// <summary>
        /// This function will re order tasks by project
        /// each task contains, c_left, c_right and c_level
        /// c_left (or c_right) of parents > c_left (or c_right) of its children
        /// c_left (or c_right) of a child <> c_left (or c_right) of its sibling
        /// c_left (or c_right) of a child > c_left (or c_right) of its sibling before
        /// all children c_level = c_level of parent + 1
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task ReorderTasks(Guid applicationId, Guid? projectId)
        {
            // Runs as a Hangfire job. The project's tasks are loaded untracked and their tree
            // fields recomputed in memory by ReorderParentsChildren; a null projectId reorders the
            // tasks with no project.
            var tasks = await this.ListByProjectAsync(applicationId, projectId);
            tasks.ReorderParentsChildren();

            // Only Id and the three tree fields go into the patch requests, so every other field
            // is left as stored; the projection is lazy and is enumerated once by the patch loop.
            var items = tasks.Select(x =>
            {
                var res = new TaskPatchRequestModel();
                res.Id = x.Id;
                res.c_left = x.c_left;
                res.c_right = x.c_right;
                res.c_level = x.c_level;
                return res;
            });

            // PatchUpdateAsync reloads each task by Id and writes the new values with no actor, so
            // LastModifiedOnDate changes but LastModifiedByUserId does not. Since no ParentId is
            // sent, this write queues no further reorder.
            await this.PatchUpdateAsync(applicationId, items, null);
        }

        #region cache

        /// <summary>
        /// Removes both keys a task can be cached under. The code key is built from the task's
        /// current Code, so callers pass the stored values before changing the code.
        /// </summary>
        private void InvalidCache(Guid applicationId, PMTask task)
        {
            var cacheKey = BuildCacheKey(applicationId, task.Id);
            _cacheService.Remove(cacheKey);
            cacheKey = BuildCacheKey(applicationId, task.Code);
            _cacheService.Remove(cacheKey);
        }

        /// <summary>
        /// Id key: the prefix, the application id and the task id concatenated.
        /// </summary>
        private string BuildCacheKey(Guid applicationId, Guid id)
        {
            return $"{CachePrefix}{applicationId}{id}";
        }
        /// <summary>
        /// Code key: the prefix, the application id and the code concatenated.
        /// </summary>
        private string BuildCacheKey(Guid applicationId, string code)
        {
            return $"{CachePrefix}{applicationId}{code}";
        }
        /// <summary>
        /// Creates a sequence whose Id is the given key. For example, project code ABC gives prefix
        /// ABC- with next number 1, increment 1 and padding 4. Any exception from saving is
        /// swallowed, so the caller's second lookup decides whether a code is assigned.
        /// </summary>
        protected async Task CreateNewSequenceIfNeeded(Guid applicationId, Guid sequenceId, string sequenceCode, string sequenceName)
        {
            try
            {
                var newSeq = new Sequence()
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
                await _sequenceService.SaveAsync(applicationId, newSeq);
            }
            catch
            { }
        }
        #endregion


        #region Other functions

        /// <summary>
        /// Application-wide key, told apart from the per-task keys by the All- part after the
        /// prefix.
        /// </summary>
        private string BuildAllCacheKey(Guid applicationId)
        {
            return $"{CachePrefix}All-{applicationId}";
        }
        /// <summary>
        /// Removes only the application-wide key; per-task entries stay until InvalidCache runs for
        /// each task.
        /// </summary>
        public void InvalidCache(Guid applicationId)
        {
            var cacheKey = this.BuildAllCacheKey(applicationId);
            _cacheService.Remove(cacheKey);
        }
        #endregion
    }
}
