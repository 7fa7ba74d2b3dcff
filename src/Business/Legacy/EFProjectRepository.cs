/*
 * Stores and queries PMProject records for one application at a time through an Entity Framework
 * context, with soft deletion, a per-project cache and a background reorder job. Reads of a single
 * project by id go through FindAsync, which caches each result under a key built from the
 * application and project ids. Every write path saves first and then removes the keys of the
 * projects it touched, so the next read reloads from the database. Deletes only set IsDeleted, and
 * the list, lookup and tree queries filter those rows out. Adding records, deleting them, or
 * changing a project's order or parent queues the ProjectReorder stored procedure through
 * Hangfire, unless the caller passes reorder as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.CoreInterface;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Metadata.Models.CoreContentType;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using AutoMapper;
using GALREVAN.ProjectManagement.Business.Configs;
using GALREVAN.Framework.Services.Cache;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.DB.Core;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Hangfire;
using Dapper;
using System.Data;
using System.Linq.Expressions;
using Hangfire;

namespace GALREVAN.ProjectManagement.Business
{
    /// <summary>
    /// Repository for PMProject rows; the configuration and status-by-date settings are only passed
    /// on to PMBaseRepository, whose BuildGetAllQuery applies the query-model filters.
    /// </summary>
    public class EFProjectRepository : PMBaseRepository, IProjectRepository
    {
        /// <summary>
        /// Prefix for cache keys; BuildCacheKey adds another dash after it, so keys have the shape
        /// "GALREVAN-projects--{applicationId}-{projectId}".
        /// </summary>
        private const string CachePrefix = "GALREVAN-projects-";
        /// <summary>
        /// Context used for all reads and writes, and also the source of the raw connection that
        /// ReorderProjects hands to Dapper.
        /// </summary>
        private readonly ProjectMngDbContext _dbContext;
        private readonly ICacheService _cacheService;
        private readonly ILogger<EFProjectRepository> _logger;

        public EFProjectRepository(ProjectMngDbContext dataContext,
            ICacheService cacheService,
            IConfiguration configuration,
            StatusByDateSettings statusByDateSettings,
            ILogger<EFProjectRepository> logger) : base(configuration, statusByDateSettings)
        {
            _cacheService = cacheService;
            _logger = logger;
            _dbContext = dataContext;
        }

        #region IProjectRepository
        /// <summary>
        /// Returns at most 200 matching, non-deleted projects, with no ordering applied here, so
        /// which 200 come back is up to the database.
        /// </summary>
        public virtual async Task<IEnumerable<PMProject>> ListAllAsync(Guid applicationId, ProjectQueryModel q)
        {
            // build query
            var projectTasks = await this.BuildQuery(applicationId, q)
                .Take(200).ToListAsync();
            return projectTasks;
        }

        public virtual async Task<Pagination<PMProject>> GetAllAsync(Guid applicationId, ProjectQueryModel q)
        {
            // Defaults are written back into the caller's query model, so after this call
            // q.PageSize and q.CurrentPage are never null (20 and 1 when not given).
            q.PageSize = (q.PageSize == null) ? 20 : q.PageSize;
            q.CurrentPage = (q.CurrentPage == null) ? 1 : q.CurrentPage;

            // build query
            var dbQuery = this.BuildQuery(applicationId, q);

            // An empty sort string tells GetPagedAsync to keep the ordering already on the query;
            // any other value is passed through to it.
            var sort = string.Empty;
            // Both a missing sort and "-LastModifiedOnDate" get the fixed order: grouped by
            // ParentId, newest FromDate first within each group.
            if(string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                dbQuery = dbQuery.OrderBy(x => x.ParentId).ThenByDescending(x => x.FromDate);
            } else
            {
                sort = q.Sort;
            }
            

            // return paged list
            return await dbQuery.GetPagedAsync(q.CurrentPage.Value, q.PageSize.Value, sort);
        }

        /// <summary>
        /// Resolves each id separately through the cached FindAsync, so results keep the input
        /// order, ids that are missing or deleted are skipped, and a duplicated id yields the same
        /// project twice.
        /// </summary>
        public virtual async Task<IEnumerable<PMProject>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> projectIds)
        {
            var res = new List<PMProject>();
            foreach (Guid projectId in projectIds)
            {
                PMProject project = await FindAsync(applicationId, projectId);
                if (project != null)
                {
                    res.Add(project);
                }
            }
            return res;
        }

        public virtual Task<PMProject> FindAsync(Guid applicationId, Guid projectId)
        {
            return FindAsync(applicationId, projectId, false);
        }

        /// <summary>
        /// With ignoreCache set, the database is read directly and the cache is neither read nor
        /// filled; otherwise the cache's GetOrCreate runs the same database lookup on a miss.
        /// </summary>
        public virtual async Task<PMProject> FindAsync(Guid applicationId, Guid projectId, bool ignoreCache)
        {
            if (ignoreCache)
            {
                return await FindWithoutCacheAsync(applicationId, projectId);
            }
            var cacheKey = BuildCacheKey(applicationId, projectId);
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                return await FindWithoutCacheAsync(applicationId, projectId);
            });
        }

        /// <summary>
        /// Unlike FindAsync, this lookup and FindByCodeAsync always query the database and never
        /// touch the cache.
        /// </summary>
        public virtual async Task<PMProject> FindAsyncByObjectId(Guid applicationId, Guid objectId)
        {
            return await _dbContext.Projects
               .FirstOrDefaultAsync(q => q.ApplicationId.Equals(applicationId) && q.ObjectId.Equals(objectId) && !q.IsDeleted);
        }

        public virtual async Task<PMProject> FindByCodeAsync(Guid applicationId, string code)
        {
            return await _dbContext.Projects
               .FirstOrDefaultAsync(q => q.ApplicationId.Equals(applicationId) && q.Code.Equals(code) && !q.IsDeleted);
        }

        /// <summary>
        /// Nested-set lookup: a row is an ancestor when its c_left..c_right range encloses the
        /// child's, so the child itself is included; for example, a child at 3..4 matches a root at
        /// 1..10 and itself. Returns null, not an empty list, when no id is given or the child is
        /// not found.
        /// </summary>
        public virtual async Task<IEnumerable<PMProject>> GetAncestors(Guid applicationId, Guid? childId)
        {
            if (!childId.HasValue) return null;
            PMProject child = await FindAsync(applicationId, childId.Value);
            if (child == null) return null;
            return await _dbContext.Projects.Where(q => q.ApplicationId.Equals(applicationId) && q.c_left <= child.c_left && q.c_right >= child.c_right && !q.IsDeleted).ToListAsync();
        }

        /// <summary>
        /// Mirror of GetAncestors: matches rows whose c_left..c_right range lies inside the
        /// parent's, which includes the parent itself; returns null when the id is missing or the
        /// parent is not found.
        /// </summary>
        public virtual async Task<IEnumerable<PMProject>> GetDescendents(Guid applicationId, Guid? parentId)
        {
            if (!parentId.HasValue) return null;
            PMProject parent = await FindAsync(applicationId, parentId.Value);
            if (parent == null) return null;
            return await _dbContext.Projects.Where(q => q.ApplicationId.Equals(applicationId) && q.c_left >= parent.c_left && q.c_right <= parent.c_right && !q.IsDeleted).ToListAsync();
        }

        public virtual async Task<PMProject> DeleteAsync(Guid applicationId, Guid projectId, Guid actorId)
        {
            return await DeleteAsync(applicationId, projectId, true, actorId);
        }

        /// <summary>
        /// Soft delete by id. The project comes from the cached FindAsync, so an unknown or
        /// already-deleted id throws ArgumentException before anything is written.
        /// </summary>
        public virtual async Task<PMProject> DeleteAsync(Guid applicationId, Guid projectId, bool reorder, Guid actorId)
        {
            var project = await FindAsync(applicationId, projectId);
            if (project == null)
            {
                throw new ArgumentException("ProjectNotFound");
            }

            project.IsDeleted = true;
            project.LastModifiedByUserId = actorId;
            project.LastModifiedOnDate = DateTime.Now;
            // Update marks the whole entity as modified, so every column is written even when the
            // entity came from the cache.
            _dbContext.Projects.Update(project);
            await _dbContext.SaveChangesAsync();
            // The cache entry is dropped only after the save succeeds; if SaveChangesAsync throws,
            // the cached entry stays in place.
            this.InvalidCache(applicationId, project.Id);
            if (reorder)
            {
                // Re-Order unless we are called from a batch
                BackgroundJob.Enqueue(() => this.ReorderProjects(applicationId));
            }
            return project;
        }

        public virtual async Task<PMProject> DeleteAsync(Guid applicationId, string projectCode, Guid actorId)
        {
            return await DeleteAsync(applicationId, projectCode, true, actorId);
        }

        /// <summary>
        /// Same soft delete as the id overload, except the project is looked up by Code straight
        /// from the database, without the cache.
        /// </summary>
        public virtual async Task<PMProject> DeleteAsync(Guid applicationId, string projectCode, bool reorder, Guid actorId)
        {
            var project = await FindByCodeAsync(applicationId, projectCode);
            if (project == null)
            {
                throw new ArgumentException("ProjectNotFound");
            }

            project.IsDeleted = true;
            project.LastModifiedByUserId = actorId;
            project.LastModifiedOnDate = DateTime.Now;
            _dbContext.Projects.Update(project);
            await _dbContext.SaveChangesAsync();
            this.InvalidCache(applicationId, project.Id);
            if (reorder)
            {
                // Re-Order unless we are called from a batch
                BackgroundJob.Enqueue(() => this.ReorderProjects(applicationId));
            }
            return project;
        }

        public virtual async Task<List<PMProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, Guid actorId)
        {
            return await DeleteManyAsync(applicationId, deleteIds, true, actorId);
        }

        /// <summary>
        /// Bulk soft delete by id. Ids that are not found are skipped silently, and the returned
        /// list holds only the rows found. Rows that are already deleted are not filtered out, so
        /// they are marked again with a fresh date and actor.
        /// </summary>
        public virtual async Task<List<PMProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder, Guid actorId)
        {
            var find = await _dbContext.Projects.Where(p => p.ApplicationId == applicationId && deleteIds.Contains(p.Id)).ToListAsync();
            find.ForEach(x =>
            {
                x.IsDeleted = true;
                x.LastModifiedByUserId = actorId;
                x.LastModifiedOnDate = DateTime.Now;
            });
            // All rows are saved in one SaveChangesAsync call. With an empty or fully unknown id
            // list nothing changes, but a reorder is still queued when reorder is true.
            _dbContext.Projects.UpdateRange(find);
            await _dbContext.SaveChangesAsync();
            find.ForEach(x => this.InvalidCache(applicationId, x.Id));
            if (reorder)
            {
                // Re-Order unless we are called from a batch
                BackgroundJob.Enqueue(() => this.ReorderProjects(applicationId));
            }
            return find;
        }
        
        public virtual async Task<List<PMProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, Guid actorId)
        {
            return await DeleteManyAsync(applicationId, projectCodes, true, actorId);
        }

        /// <summary>
        /// Same bulk soft delete as the id overload, but matching on Code within the application;
        /// already-deleted rows are matched too.
        /// </summary>
        public virtual async Task<List<PMProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, bool reorder, Guid actorId)
        {
            var find = await _dbContext.Projects.Where(p => p.ApplicationId == applicationId && projectCodes.Contains(p.Code)).ToListAsync();
            find.ForEach(x =>
            {
                x.IsDeleted = true;
                x.LastModifiedByUserId = actorId;
                x.LastModifiedOnDate = DateTime.Now;
            });
            _dbContext.Projects.UpdateRange(find);
            await _dbContext.SaveChangesAsync();
            find.ForEach(x => this.InvalidCache(applicationId, x.Id));
            if (reorder)
            {
                // Re-Order unless we are called from a batch
                BackgroundJob.Enqueue(() => this.ReorderProjects(applicationId));
            }
            return find;
        }

        public virtual async Task<IEnumerable<PMProject>> SaveAsync(Guid applicationId, IEnumerable<PMProject> projects, Guid? actorId)
        {
            return await SaveAsync(applicationId, projects, true, actorId);
        }

        /// <summary>
        /// Upsert in one unit of work. Each input is matched by Id within the application, deleted
        /// rows included, so saving a deleted project's id restores it. Unmatched inputs are
        /// inserted. All changes go to the database in the single SaveChangesAsync after the loop.
        /// </summary>
        public virtual async Task<IEnumerable<PMProject>> SaveAsync(Guid applicationId, IEnumerable<PMProject> projects, bool reorder, Guid? actorId)
        {
            var updated = new List<PMProject>();
            bool needsReorder = false;
            foreach(var project in projects)
            {
                // This lookup does not filter IsDeleted; that is what lets the update branch below
                // revive a soft-deleted row.
                var find = await _dbContext.Projects.Where(p => p.ApplicationId == applicationId && p.Id == project.Id).FirstOrDefaultAsync();
                if (find == null)
                {
                    // A caller may send Guid.Empty to have an id generated; any other id that has
                    // no row in this application is inserted with that id as given.
                    if (project.Id == Guid.Empty)
                    {
                        project.Id = Guid.NewGuid();
                    }
                    project.IsDeleted = false;
                    project.ApplicationId = applicationId;
                    if (actorId.HasValue)
                    {
                        project.CreatedByUserId = actorId;
                    }
                    project.CreatedOnDate = DateTime.Now;
                    // On insert, the created and last-modified timestamps are the same
                    // DateTime.Now value.
                    project.LastModifiedOnDate = project.CreatedOnDate;
                    if (actorId.HasValue)
                    {
                        project.LastModifiedByUserId = actorId;
                    }                    
                    _dbContext.Projects.Add(project);
                    updated.Add(project);
                    needsReorder = true; // New record
                } else
                {
                    //Update

                    if (!string.IsNullOrEmpty(project.Code))
                    {
                        find.Code = project.Code;
                    }

                    if (!string.IsNullOrEmpty(project.Name))
                    {
                        find.Name = project.Name;
                    }

                    if (!string.IsNullOrEmpty(project.Description))
                    {
                        find.Description = project.Description;
                    }

                    if (!string.IsNullOrEmpty(project.Management))
                    {
                        find.Management = project.Management;
                    }

                    if (!string.IsNullOrEmpty(project.Owner))
                    {
                        find.Owner = project.Owner;
                    }

                    if (!string.IsNullOrEmpty(project.Supervisor))
                    {
                        find.Supervisor = project.Supervisor;
                    }

                    if (!string.IsNullOrEmpty(project.Coordinator))
                    {
                        find.Coordinator = project.Coordinator;
                    }

                    if (!string.IsNullOrEmpty(project.Assignee))
                    {
                        find.Assignee = project.Assignee;
                    }

                    if (!string.IsNullOrEmpty(project.Viewer))
                    {
                        find.Viewer = project.Viewer;
                    }

                    if (project.ProjectTemplateId != null)
                    {
                        find.ProjectTemplateId = project.ProjectTemplateId;
                    }

                    if (project.EstimateFromDate != null)
                    {
                        find.EstimateFromDate = project.EstimateFromDate.Value;
                    }

                    if (project.FromDate != null)
                    {
                        find.FromDate = project.FromDate.Value;
                    }

                    if (project.ToDate != null)
                    {
                        find.ToDate = project.ToDate.Value;
                    }

                    if (project.FinishDate != null)
                    {
                        find.FinishDate = project.FinishDate.Value;
                    }

                    if (project.ActualTime != 0)
                    {
                        find.ActualTime = project.ActualTime;
                    }

                    if (project.EstimateTime != 0)
                    {
                        find.EstimateTime = project.EstimateTime;
                    }

                    // Any non-null Order asks for a reorder, even when it equals the stored value.
                    if (project.Order != null)
                    {
                        needsReorder = true; // Order changed
                        find.Order = project.Order.Value;
                    }
                    
                    if (project.PriorityObj != null)
                    {
                        find.PriorityObj = project.PriorityObj;
                    }
                    if (project.LabelsObjs != null)
                    {
                        find.LabelsObjs = project.LabelsObjs;
                    }

                    // Status can only move away from Created here; sending Created keeps whatever
                    // is stored.
                    if (project.Status != ProjectStatusEnum.Created)
                    {
                        find.Status = project.Status;
                    }
                    if (project.WorkflowStatus != ProjectWorkflowStatus.WFStart)
                    {
                        find.WorkflowStatus = project.WorkflowStatus;
                    }

                    if (!string.IsNullOrEmpty(project.ACL))
                    {
                        find.ACL = project.ACL;
                    }

                    if (!string.IsNullOrEmpty(project.MetadataContent))
                    {
                        find.MetadataContent = project.MetadataContent;
                    }
                    if (!string.IsNullOrEmpty(project.MetaContentType))
                    {
                        find.MetaContentType = project.MetaContentType;
                    }
                    if (project.ObjectId != null)
                    {
                        find.ObjectId = project.ObjectId.Value;
                    }
                    if (!string.IsNullOrEmpty(project.ObjectType))
                    {
                        find.ObjectType = project.ObjectType;
                    }
                    if (!string.IsNullOrEmpty(project.Ref))
                    {
                        find.Ref = project.Ref;
                    }
                    if (project.MetadataContentObjs != null)
                    {
                        find.MetadataContentObjs = project.MetadataContentObjs;
                    }

                    // ParentId is compared directly rather than skipped when null, so sending a
                    // null ParentId moves an existing child to the top level and triggers a
                    // reorder.
                    if (find.ParentId != project.ParentId)
                    {
                        find.ParentId = project.ParentId;
                        needsReorder = true; // Order changed
                    }

                    // Every matched row comes out not deleted and stamped with the current time,
                    // even when no field differed.
                    find.IsDeleted = false;
                    find.LastModifiedOnDate = DateTime.Now;
                    if (actorId.HasValue)
                    {
                        find.LastModifiedByUserId = actorId;
                    }
                    _dbContext.Projects.Update(find);
                    updated.Add(find);
                }
            }
            await _dbContext.SaveChangesAsync();
            // Cache keys are removed only after the batch is saved, for inserted and updated
            // projects alike.
            foreach (var project in updated)
            {
                this.InvalidCache(applicationId, project.Id);
            }
            if (reorder && needsReorder)
            {
                // Re-Order unless we are called from a batch and we will only re-order if we've changed the parent or created a new record
                BackgroundJob.Enqueue(() => this.ReorderProjects(applicationId));
            }
            return updated;
        }

        /// <summary>
        /// Hangfire job target: runs the ProjectReorder stored procedure for one application on the
        /// context's connection through Dapper, with default transaction and timeout.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task ReorderProjects(Guid applicationId)
        {
            var conn = _dbContext.Database.GetDbConnection();
            await conn.ExecuteAsync("ProjectReorder", new { applicationId = applicationId}, null, null, CommandType.StoredProcedure);
        }
        #endregion

        /// <summary>
        /// Base query for ListAllAsync and GetAllAsync: the application and not-deleted filters are
        /// applied first, then the base class adds the filters taken from the query model.
        /// </summary>
        private IQueryable<PMProject> BuildQuery(Guid applicationId, ProjectQueryModel q)
        {
            var dbQuery =
            _dbContext.Projects.Where(q =>
            q.ApplicationId == applicationId
            && !q.IsDeleted
            );
            dbQuery = base.BuildGetAllQuery(dbQuery, q);
            return dbQuery;
        }

        /// <summary>
        /// Expression form of the filters, started from an always-true predicate and narrowed with
        /// And. Unlike BuildQuery it does not exclude deleted rows, and it applies the ParentId
        /// filter after the base-class filters.
        /// </summary>
        protected virtual Expression<Func<PMProject, bool>> BuildQueryX(Guid applicationId, ProjectQueryModel q)
        {
            //Build Expression
            var qr = PredicateBuilder.True<PMProject>();
            qr = qr.And(s => s.ApplicationId == applicationId);
            if (q.Id.HasValue)
            {
                qr = qr.And(s => s.Id == q.Id);
            }

            if (q.ListId != null)
            {
                // ListId restricts the result to the given project ids; a non-null but empty list
                // matches nothing.
                qr = qr.And(s => q.ListId.Contains(s.Id));
            }

            qr = base.BuildGetAllQuery(qr, q);

            if (q.ParentId != null)
            {
                qr = qr.And(x => x.ParentId.Equals(q.ParentId));
            }
            return qr;
        }

        /// <summary>
        /// Shared database read behind both FindAsync paths; deleted rows are never returned, so a
        /// cache miss for a deleted project yields null.
        /// </summary>
        protected virtual async Task<PMProject> FindWithoutCacheAsync(Guid applicationId, Guid projectId)
        {
            return await _dbContext.Projects.Where(q => q.ApplicationId.Equals(applicationId) && q.Id.Equals(projectId) && !q.IsDeleted).FirstOrDefaultAsync();
        }

        private string BuildCacheKey(Guid applicationId, Guid projectId)
        {
            // For example, application a and project p give "GALREVAN-projects--a-p"; the same two
            // ids always give the same key, so InvalidCache removes exactly what FindAsync stored.
            return $"{CachePrefix}-{applicationId.ToString()}-{projectId}";
        }

        private void InvalidCache(Guid applicationId, Guid projectId)
        {
            var cacheKey = BuildCacheKey(applicationId, projectId);
            _cacheService.Remove(cacheKey);
        }
    }
}
