/*
 * Stores and reads projects with Entity Framework Core, always scoped to one application id, and
 * hides deleted rows through an IsDeleted flag instead of removing them. Single-project lookups by
 * id go through FindAsync, which reads through the cache service under a per-application,
 * per-project key. SaveAsync and the DeleteAsync/DeleteManyAsync overloads write through the
 * context, call SaveChangesAsync, and only then remove the affected cache keys. Writes that change
 * the tree can enqueue ReorderProjects as a Hangfire job, which runs a stored procedure and then
 * drops every cached project of that application. GetAncestors and GetDescendants read the tree
 * through the c_left/c_right bounds.
 */
namespace GALREVAN.ProjectManagement.Business
{
    using Dapper;
    using Hangfire;
    using Microsoft.EntityFrameworkCore;
    using GALREVAN.ProjectManagement.Business.Configs;
    using GALREVAN.ProjectManagement.DB;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;
    using GALREVAN.Framework.Business;
    using GALREVAN.Framework.Common;
    using GALREVAN.Framework.DB.Extensions;
    using GALREVAN.Framework.Hangfire;
    using GALREVAN.Framework.Services.Cache;
    using GALREVAN.Metadata.Common.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using GALREVAN.FileManagementService.Client;
    using GALREVAN.FileManagementService.Client.Models.Download;
    using System.Data;
    using Microsoft.Extensions.Configuration;
    using GALREVAN.Framework.DB;
    using System.Linq.Expressions;

    /// <summary>
    /// Project repository over ProjectMngDbContext. It passes the configuration, settings, context
    /// and cache to PmBaseRepository and also keeps the context and cache in its own fields for
    /// direct queries.
    /// </summary>
    public class EfProjectRepository : PmBaseRepository, IProjectRepository
    {
        /// <summary>
        /// Prefix for project cache keys. BuildCacheKey adds another hyphen after it, so keys look
        /// like "GALREVAN-projects--{applicationId}-{projectId}".
        /// </summary>
        private const string CachePrefix = "GALREVAN-projects-";
        private readonly ProjectMngDbContext _dbContext;
        private readonly ICacheService _cacheService;

        public EfProjectRepository(IConfiguration configuration,
            StatusByDateSettings statusByDateSettings,
            ProjectMngDbContext dbContext,
            ICacheService cacheService) :
            base(configuration, statusByDateSettings, dbContext, cacheService)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Table name read from the EF model, so the raw SQL in BuildQuery follows whatever table
        /// PmProject is mapped to.
        /// </summary>
        protected string PmProjectTableName => _dbContext.Model.FindEntityType(typeof(PmProject)).GetTableName();

        /// <summary>
        /// Runs the same filter as GetAllAsync with no paging and returns at most the first 200
        /// rows the query yields.
        /// </summary>
        public virtual async Task<IEnumerable<PmProject>> ListAllAsync(Guid applicationId, ProjectQueryModel q)
        {
            var projects = BuildQuery(applicationId, q);

            return await projects.Take(200)
                .ToListAsync();
        }

        /// <summary>
        /// Fills missing paging values on the caller's query model itself, so a null
        /// PageSize/CurrentPage becomes 20/1 and stays set on q after the call.
        /// </summary>
        public virtual async Task<Pagination<PmProject>> GetAllAsync(Guid applicationId, ProjectQueryModel q)
        {
            q.PageSize ??= 20;
            q.CurrentPage ??= 1;

            var projects = BuildQuery(applicationId, q);

            var order = string.Empty;

            // The default sort, or an explicit "-LastModifiedOnDate", is applied here as ParentId
            // then FromDate descending, and an empty order string goes to GetPagedAsync. Any other
            // Sort value is handed to GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                projects = projects
                    .OrderBy(x => x.ParentId)
                    .ThenByDescending(x => x.FromDate);
            }
            else
                order = q.Sort;

            return await projects.GetPagedAsync(q.CurrentPage.Value, q.PageSize.Value, order);
        }

        /// <summary>
        /// Looks up each id in turn through the cached FindAsync, one await per id. Ids that are
        /// missing, soft-deleted or belong to another application are skipped without error. Output
        /// keeps input order, and a repeated id gives a repeated entry.
        /// </summary>
        public virtual async Task<IEnumerable<PmProject>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> projectIds)
        {
            var result = new List<PmProject>();

            foreach (var projectId in projectIds)
            {
                var project = await FindAsync(applicationId, projectId);

                if (project != null)
                {
                    result.Add(project);
                }
            }

            return result;
        }

        /// <summary>
        /// Same loop as the overload above, but passes ignoreCache on to every FindAsync call.
        /// </summary>
        public virtual async Task<IEnumerable<PmProject>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> projectIds, bool ignoreCache)
        {
            var result = new List<PmProject>();

            foreach (var projectId in projectIds)
            {
                var project = await FindAsync(applicationId, projectId, ignoreCache);

                if (project != null)
                {
                    result.Add(project);
                }
            }

            return result;
        }

        public virtual Task<PmProject> FindAsync(Guid applicationId, Guid projectId)
        {
            return FindAsync(applicationId, projectId, false);
        }

        /// <summary>
        /// With ignoreCache the row is read straight from the database and the cache entry is
        /// neither read nor refreshed. Otherwise GetOrCreate runs FindWithoutCacheAsync only when
        /// the key is not already cached.
        /// </summary>
        public virtual async Task<PmProject> FindAsync(Guid applicationId, Guid projectId, bool ignoreCache)
        {
            if (ignoreCache)
            {
                return await FindWithoutCacheAsync(applicationId, projectId);
            }

            var key = BuildCacheKey(applicationId, projectId);

            return await _cacheService.GetOrCreate(key, async () =>
            {
                return await FindWithoutCacheAsync(applicationId, projectId);
            });
        }

        /// <summary>
        /// Uncached, untracked lookup by ObjectId within the application, skipping soft-deleted
        /// rows. The first match wins if several rows share the ObjectId.
        /// </summary>
        public virtual async Task<PmProject> FindAsyncByObjectId(Guid applicationId, Guid objectId)
        {
            return await _dbContext.Projects
                    .AsNoTracking()
                    .FirstOrDefaultAsync(q => q.ApplicationId.Equals(applicationId) 
                    && q.ObjectId.Equals(objectId)
                    && !q.IsDeleted);
        }


        /// <summary>
        /// Uncached, untracked lookup by exact Code within the application, skipping soft-deleted
        /// rows. DeleteAsync by code relies on this.
        /// </summary>
        public virtual async Task<PmProject> FindByCodeAsync(Guid applicationId, string code)
        {
            return await _dbContext.Projects.AsNoTracking()
                .FirstOrDefaultAsync(q => q.ApplicationId.Equals(applicationId)
                && q.Code.Equals(code)
                && !q.IsDeleted);

        }

        /// <summary>
        /// Nested-set ancestor query. It returns null, not an empty list, when childId is null or
        /// the child is not found. The bounds are inclusive, so the child itself is included. For
        /// example, child (4,5) under parent (2,7) under root (1,10) returns all three, in no
        /// guaranteed order. The child's bounds come from the cached FindAsync.
        /// </summary>
        public virtual async Task<IEnumerable<PmProject>> GetAncestors(Guid applicationId, Guid? childId)
        {
            if (!childId.HasValue)
            {
                return null;
            }

            var child = await this.FindAsync(applicationId, childId.Value);

            if (child == null)
            {
                return null;
            }

            return await this._dbContext.Projects.AsNoTracking()
                .Where(q => q.ApplicationId.Equals(applicationId)
                    && q.c_left <= child.c_left
                    && q.c_right >= child.c_right
                    && !q.IsDeleted)
                .ToListAsync();
        }

        /// <summary>
        /// Mirror of GetAncestors. It returns every non-deleted project whose bounds lie inside the
        /// parent's, including the parent itself, or null when parentId is null or the parent is
        /// not found. With parent (2,7), a project at (3,4) matches and one at (8,9) does not.
        /// </summary>
        public virtual async Task<IEnumerable<PmProject>> GetDescendants(Guid applicationId, Guid? parentId)
        {
            if (!parentId.HasValue)
            {
                return null;
            }

            var parent = await this.FindAsync(applicationId, parentId.Value);

            if (parent == null)
            {
                return null;
            }

            return await this._dbContext.Projects.AsNoTracking()
                .Where(q => q.ApplicationId.Equals(applicationId)
                    && q.c_left >= parent.c_left
                    && q.c_right <= parent.c_right
                    && !q.IsDeleted)
                .ToListAsync();
        }

        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, Guid actorId)
        {
            return await DeleteAsync(applicationId, projectId, true, actorId);
        }

        /// <summary>
        /// Soft delete by id. The project comes from FindAsync, so it may be a detached cached
        /// copy, and Update attaches it and marks every column modified. A missing or
        /// already-deleted project throws ArgumentException. The cache key is removed only after
        /// the save succeeds, so the next read reloads the deleted state.
        /// </summary>
        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, bool reorder, Guid actorId)
        {
            var project = await this.FindAsync(applicationId, projectId);

            if (project == null)
            {
                throw new ArgumentException(IProjectRepository.ProjectNotFound);
            }

            project.IsDeleted = true;
            project.LastModifiedByUserId = actorId;
            project.LastModifiedOnDate = DateTime.Now;

            this._dbContext.Projects.Update(project);

            await this._dbContext.SaveChangesAsync();
            InvalidCache(applicationId, project.Id);


            if (reorder)
            {
                // Hangfire only records the call here and a worker runs it later, so the tree is
                // not yet reordered when this method returns.
                BackgroundJob.Enqueue(() => ReorderProjects(applicationId));
            }

            return project;
        }

        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, Guid actorId)
        {
            return await DeleteAsync(applicationId, projectCode, true, actorId);
        }

        /// <summary>
        /// Same soft delete as by id, but the project is found by code without going through the
        /// cache. The key to invalidate still comes from the loaded project's Id.
        /// </summary>
        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, bool reorder, Guid actorId)
        {
            var project = await this.FindByCodeAsync(applicationId, projectCode);

            if (project == null)
            {
                throw new ArgumentException(IProjectRepository.ProjectNotFound);
            }

            project.IsDeleted = true;
            project.LastModifiedByUserId = actorId;
            project.LastModifiedOnDate = DateTime.Now;

            this._dbContext.Projects.Update(project);
            await this._dbContext.SaveChangesAsync();
            InvalidCache(applicationId, project.Id);

            if (reorder)
            {
                BackgroundJob.Enqueue(() => ReorderProjects(applicationId));
            }

            return project;
        }

        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, Guid actorId)
        {
            return await DeleteManyAsync(applicationId, deleteIds, true, actorId);
        }

        /// <summary>
        /// Loads untracked rows whose Id is in deleteIds (translated to an SQL IN list) and stamps
        /// them deleted with the actor and time. Unknown ids are ignored, and already-deleted rows
        /// match too and are re-stamped. The returned list holds only the rows found, and a reorder
        /// is queued even when it is empty.
        /// </summary>
        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder, Guid actorId)
        {
            var projects = await this._dbContext.Projects.AsNoTracking()
                .Where(p => p.ApplicationId == applicationId && deleteIds.Contains(p.Id))
                .ToListAsync();

            projects.ForEach(x =>
            {
                x.IsDeleted = true;
                x.LastModifiedByUserId = actorId;
                x.LastModifiedOnDate = DateTime.Now;
            });

            this._dbContext.Projects.UpdateRange(projects);
            await this._dbContext.SaveChangesAsync();
            projects.ForEach(x => InvalidCache(applicationId, x.Id));

            if (reorder)
            {
                BackgroundJob.Enqueue(() => ReorderProjects(applicationId));
            }

            return projects;
        }

        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, Guid actorId)
        {
            return await DeleteManyAsync(applicationId, projectCodes, true, actorId);
        }

        /// <summary>
        /// Same as the id-based batch delete, matched by Code. This query is tracked, so
        /// UpdateRange works on entities the context already tracks. Every row sharing a listed
        /// code is deleted.
        /// </summary>
        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, bool reorder, Guid actorId)
        {
            var projects = await this._dbContext.Projects
                .Where(p => p.ApplicationId == applicationId && projectCodes.Contains(p.Code))
                .ToListAsync();

            projects.ForEach(x =>
            {
                x.IsDeleted = true;
                x.LastModifiedByUserId = actorId;
                x.LastModifiedOnDate = DateTime.Now;
            });

            this._dbContext.Projects.UpdateRange(projects);
            await this._dbContext.SaveChangesAsync();
            projects.ForEach(x => InvalidCache(applicationId, x.Id));

            if (reorder)
            {
                BackgroundJob.Enqueue(() => ReorderProjects(applicationId));
            }

            return projects;
        }

        public virtual async Task<IEnumerable<PmProject>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, Guid? actorId)
        {
            return await SaveAsync(applicationId, projects, true, actorId);
        }

        /// <summary>
        /// Upsert of each incoming project, each looked up by Id within the application with its
        /// own query. A new row gets an Id if it is empty, is forced undeleted and bound to
        /// applicationId, gets equal created/modified times, and always sets needsReorder. An
        /// existing row is merged field by field, and only non-empty strings, non-null values and
        /// non-zero numbers overwrite. A field therefore cannot be cleared to empty, null or zero
        /// through this method.
        /// </summary>
        public virtual async Task<IEnumerable<PmProject>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, bool reorder, Guid? actorId)
        {
            var updated = new List<PmProject>();
            var needsReorder = false;

            foreach (var project in projects)
            {
                var current = await this._dbContext.Projects
                    .Where(p => p.ApplicationId == applicationId && p.Id == project.Id).FirstOrDefaultAsync();

                if (current == null)
                {
                    if (project.Id == Guid.Empty)
                    {
                        project.Id = Guid.NewGuid();
                    }

                    project.IsDeleted = false;
                    project.ApplicationId = applicationId;

                    if (actorId != null)
                    {
                        project.CreatedByUserId = actorId;
                    }
                    project.CreatedOnDate = DateTime.Now;
                    project.LastModifiedOnDate = project.CreatedOnDate;

                    if (actorId != null)
                    {
                        project.LastModifiedByUserId = actorId;
                    }

                    this._dbContext.Projects.Add(project);
                    updated.Add(project);

                    needsReorder = true;
                }
                else
                {
                    if (!string.IsNullOrEmpty(project.Code))
                    {
                        current.Code = project.Code;
                    }

                    if (!string.IsNullOrEmpty(project.Name))
                    {
                        current.Name = project.Name;
                    }

                    if (!string.IsNullOrEmpty(project.Description))
                    {
                        current.Description = project.Description;
                    }

                    if (!string.IsNullOrEmpty(project.Management))
                    {
                        current.Management = project.Management;
                    }

                    if (!string.IsNullOrEmpty(project.Owner))
                    {
                        current.Owner = project.Owner;
                    }

                    if (!string.IsNullOrEmpty(project.Supervisor))
                    {
                        current.Supervisor = project.Supervisor;
                    }

                    if (!string.IsNullOrEmpty(project.Coordinator))
                    {
                        current.Coordinator = project.Coordinator;
                    }

                    if (!string.IsNullOrEmpty(project.Assignee))
                    {
                        current.Assignee = project.Assignee;
                    }

                    if (!string.IsNullOrEmpty(project.Viewer))
                    {
                        current.Viewer = project.Viewer;
                    }

                    if (project.ProjectTemplateId != null)
                    {
                        current.ProjectTemplateId = project.ProjectTemplateId;
                    }

                    if (project.EstimateFromDate != null)
                    {
                        current.EstimateFromDate = project.EstimateFromDate;
                    }

                    if (project.FromDate != null)
                    {
                        current.FromDate = project.FromDate;
                    }

                    if (project.ToDate != null)
                    {
                        current.ToDate = project.ToDate;
                    }

                    if (project.FinishDate != null)
                    {
                        current.FinishDate = project.FinishDate;
                    }

                    if (project.ActualTime != 0)
                    {
                        current.ActualTime = project.ActualTime;
                    }

                    if (project.EstimateTime != 0)
                    {
                        current.EstimateTime = project.EstimateTime;
                    }

                    // A non-null Order is copied and asks for a reorder.
                    if (project.Order != null)
                    {
                        needsReorder = true;
                        current.Order = project.Order;
                    }

                    // The check reads Priority, but the value copied is PriorityObj.
                    if (project.Priority != 0)
                    {
                        current.PriorityObj = project.PriorityObj;
                    }

                    if (project.LabelsObjs != null)
                    {
                        current.LabelsObjs = project.LabelsObjs;
                    }

                    if (project.Status != 0)
                    {
                        current.Status = project.Status;
                    }

                    if (project.WorkflowStatus != 0)
                    {
                        current.WorkflowStatus = project.WorkflowStatus;
                    }

                    if (!string.IsNullOrEmpty(project.ACL))
                    {
                        current.ACL = project.ACL;
                    }

                    if (!string.IsNullOrEmpty(project.MetadataContent))
                    {
                        current.MetadataContent = project.MetadataContent;
                    }

                    if (!string.IsNullOrEmpty(project.MetaContentType))
                    {
                        current.MetaContentType = project.MetaContentType;
                    }

                    if (project.ObjectId != null)
                    {
                        current.ObjectId = project.ObjectId;
                    }

                    if (!string.IsNullOrEmpty(project.ObjectType))
                    {
                        current.ObjectType = project.ObjectType;
                    }

                    if (!string.IsNullOrEmpty(project.Ref))
                    {
                        current.Ref = project.Ref;
                    }

                    if (!string.IsNullOrEmpty(project.DefaultView))
                    {
                        current.DefaultView = project.DefaultView;
                    }

                    if (project.MetadataContentObjs != null)
                    {
                        current.MetadataContentObjs = project.MetadataContentObjs;
                    }

                    if (project.MetadataObj != null)
                    {
                        current.MetadataObj = project.MetadataObj;
                    }

                    // ParentId is compared rather than null-checked, so passing a null parent does
                    // move an existing project to the root and triggers a reorder.
                    if (current.ParentId != project.ParentId)
                    {
                        current.ParentId = project.ParentId;
                        needsReorder = true;
                    }

                    // Saving an existing row always clears IsDeleted, so a soft-deleted project
                    // sent here is restored.
                    current.IsDeleted = false;

                    current.LastModifiedOnDate = DateTime.Now;
                    if (actorId != null)
                    {
                        current.LastModifiedByUserId = actorId;
                    }

                    this._dbContext.Projects.Update(current);
                    updated.Add(current);
                }
            }

            // The base-class metadata and ACL helpers run over the full list of added and updated
            // entities before the context is saved.
            await this.SaveMetadataAsync(applicationId, typeof(PmProject).Name, updated);
            await this.SaveAclObjectAsync(applicationId, typeof(PmProject).Name, updated);

            await this._dbContext.SaveChangesAsync();

            // Keys are removed after the commit, so the next FindAsync reloads the saved row
            // instead of an older cached copy.
            foreach (var item in updated)
            {
                InvalidCache(applicationId, item.Id);
            }

            // A reorder is queued only when the caller allows it and at least one row was added or
            // had its Order or ParentId changed.
            if (reorder && needsReorder)
            {
                BackgroundJob.Enqueue(() => ReorderProjects(applicationId));
            }

            return updated;
        }

        /// <summary>
        /// Hangfire job body. It calls the stored procedure "ProjectReorder" through Dapper on the
        /// context's own connection with applicationId as its only parameter. It then removes the
        /// cache key of every project in the application, deleted ones included, because cached
        /// copies hold tree bounds and order values that GetAncestors and GetDescendants compare
        /// against.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task ReorderProjects(Guid applicationId)
        {
            await this._dbContext.Database.GetDbConnection().ExecuteAsync("ProjectReorder", new { applicationId }, commandType: CommandType.StoredProcedure);
            var projectIds = await _dbContext.Projects.Where(x => x.ApplicationId == applicationId).Select(x => x.Id).ToListAsync();
            projectIds.ForEach(x => InvalidCache(applicationId, x));
        }

        /// <summary>
        /// Builds the filtered, not-yet-executed query shared by ListAllAsync and GetAllAsync. With
        /// metadata filters it uses raw SQL, because BuildMetadataQuery returns an SQL condition
        /// and fills queryParams with its values. Without them it uses plain LINQ. Either way
        /// BuildGetAllQuery then composes the remaining filters from q onto the result.
        /// </summary>
        private IQueryable<PmProject> BuildQuery(Guid applicationId, ProjectQueryModel q)
        {
            IQueryable<PmProject> projects;

            if (q.MetaDataQueries != null && q.MetaDataQueries.Count > 0)
            {
                var queryParams = new Dictionary<string, object>();
                var metaDataSqlCondition = q.BuildMetadataQuery<PmProject>(queryParams);

                var sqlSelection = @$"SELECT {BuildSelectAllColumnsProject()} FROM {PmProjectTableName} " +
                    $"WHERE [ApplicationId] = @ApplicationId AND [IsDeleted] = 0";

                // TryAdd keeps any "@ApplicationId" entry the metadata builder already added.
                // Values reach the SQL as parameters rather than as concatenated text.
                queryParams.TryAdd("@ApplicationId", applicationId.ToString());

                if (!string.IsNullOrEmpty(metaDataSqlCondition))
                {
                    // With a metadata condition, projects without metadata are excluded outright.
                    sqlSelection += " AND [MetadataContent] IS NOT NULL AND " + metaDataSqlCondition;
                }

                projects = _dbContext.Projects
                    .FromSqlRaw(sqlSelection, queryParams.ConvertToSqlParameters());
            }
            else
            {
                projects = _dbContext.Projects
                    .Where(q => q.ApplicationId.Equals(applicationId)
                        && !q.IsDeleted);
            }

            projects = BuildGetAllQuery(projects, q);

            return projects;
        }


        /// <summary>
        /// Database read used as the cache factory and for ignoreCache lookups. It is untracked and
        /// excludes soft-deleted rows, so a deleted project reads as null.
        /// </summary>
        protected virtual async Task<PmProject> FindWithoutCacheAsync(Guid applicationId, Guid projectId)
        {
            return await _dbContext.Projects.AsNoTracking()
                .FirstOrDefaultAsync(q => q.ApplicationId.Equals(applicationId) && q.Id.Equals(projectId) && !q.IsDeleted);
        }


        /// <summary>
        /// For example, application A and project P give "GALREVAN-projects--A-P", the same key
        /// FindAsync reads and InvalidCache removes.
        /// </summary>
        protected string BuildCacheKey(Guid applicationId, Guid projectId)
        {
            return $"{CachePrefix}-{applicationId}-{projectId}";
        }


        /// <summary>
        /// Drops one cached project so the next cached FindAsync rebuilds it from the database.
        /// Writers call this after SaveChangesAsync.
        /// </summary>
        protected void InvalidCache(Guid applicationId, Guid projectId)
        {
            var key = BuildCacheKey(applicationId, projectId);
            _cacheService.Remove(key);
        }

    }
}
