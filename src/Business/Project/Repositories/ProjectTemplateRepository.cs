/*
 * Stores project templates per application through the EF Core context and serves lookups by id
 * through a cache keyed by application and template id. Lookups by code query the database for the
 * id, then go through the cached id lookup. Saving assigns an id when it is empty, rejects a code
 * held by another template, then either inserts the template or copies its non-null fields onto
 * the stored one. Writes follow a fixed order: save changes, run the "TemplateReorder" command
 * when needed, then drop the cache entries for the affected ids.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using GALREVAN.ProjectManagement.Models;
using LinqKit;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.Framework.Common;
using System.Runtime;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.Metadata.Common;
using GALREVAN.Framework.Services.Cache;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.DB.Extensions;
using Microsoft.Data.SqlClient;

namespace GALREVAN.ProjectManagement.Business
{
    public class ProjectTemplateRepository : IProjectTemplateRepository
    {
        #region Constructor
        private const string CachePrefix = "template-";
        private readonly ProjectMngDbContext _dbContext;
        private readonly ICacheService _cacheService;

        public ProjectTemplateRepository(ProjectMngDbContext dataContext, ICacheService cacheService)
        {
            _dbContext = dataContext;
            _cacheService = cacheService;
        }
        #endregion

        #region Methods
        public virtual async Task<ProjectTemplate> FindAsync(Guid applicationId, Guid templateId)
        {
            //generate cache key
            string cacheKey = BuildCacheKey(applicationId, templateId);

            //trying get from cache store
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                // The entity comes back untracked, and the cache may hand the same instance to
                // later callers, so SaveAsync must attach it again with Update.
                return await _dbContext.ProjectTemplates.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == templateId);
            });
        }

        /// <summary>
        /// Resolves the code to an id first, so the caller gets the cached instance; it returns
        /// null when no template in this application has that code.
        /// </summary>
        public virtual async Task<ProjectTemplate> FindAsync(Guid applicationId, string templateCode)
        {
            ProjectTemplate? template = await _dbContext.ProjectTemplates.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Code == templateCode);
            return template != null ? await FindAsync(applicationId, template.Id) : null;
        }

        public virtual async Task<Pagination<ProjectTemplate>> GetAllAsync(Guid applicationId, TemplateQueryModel q)
        {
            // Fills in page 1 and size 20 on the caller's model itself, which also makes the int
            // casts at the end safe.
            q.PageSize ??= 20;
            q.CurrentPage ??= 1;

            // Inside these lambdas q is the template entity, not the query model.
            var queryable = _dbContext.ProjectTemplates.Where(q => q.ApplicationId == applicationId);

            if (q.ParentId != null)
            {
                queryable = queryable.Where(x => x.ParentId.Equals(q.ParentId));
            }

            // Each term adds its own Where, so a template must match every term in its name or
            // code: with terms "ab" and "cd", Name "abcd" matches but Name "ab" does not.
            if (q.ListTextSearch != null && q.ListTextSearch.Any())
            {
                foreach (var ts in q.ListTextSearch)
                {
                    queryable = queryable.Where(q => q.Name.Contains(ts) || q.Code.Contains(ts));
                }
            }

            // The full-text value acts as one more term under the same rule.
            if (!string.IsNullOrWhiteSpace(q.FullTextSearch))
            {
                var ts = q.FullTextSearch;
                queryable = queryable.Where(q => q.Name.Contains(ts) || q.Code.Contains(ts));
            }

            string sortCol = string.Empty;
            // An empty sort or "-LastModifiedOnDate" orders by name and passes an empty column;
            // any other value is passed through to GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                queryable = queryable.OrderBy(x => x.Name);
            }
            else
            {
                sortCol = q.Sort;
            }

            return await queryable.GetPagedAsync((int)q.CurrentPage, (int)q.PageSize, sortCol);
        }

        public virtual async Task<ProjectTemplate> SaveAsync(Guid applicationId, ProjectTemplate template, Guid actorId)
        {
            // Giving a new id before the code check means any existing template with the same code
            // has a different id and counts as a clash.
            if (template.Id == Guid.Empty)
            {
                template.Id = Guid.NewGuid();
            }

            // Check exist
            if (await IsCodeExist(applicationId, template.Code, template.Id))
            {
                throw new ArgumentException(IProjectTemplateRepository.ProjectTemplateCodeExist);
            }
            bool reorder = false;

            // Goes through the cache; a freshly generated id never matches, so a new template
            // takes the insert branch.
            var templateOld = await FindAsync(applicationId, template.Id);
            if (templateOld == null)
            {
                template.ApplicationId = applicationId;

                //audit log
                template.CreatedOnDate = DateTime.Now;
                template.CreatedByUserId = actorId;
                template.LastModifiedOnDate = DateTime.Now;
                template.LastModifiedByUserId = actorId;
                await _dbContext.ProjectTemplates.AddAsync(template);
                // A new template changes the set being ordered, so a reorder is requested.
                reorder = true;
            }
            else
            {
                // A null field on the input means leave the stored value as it is, so this path
                // cannot clear those fields.
                templateOld.ApplicationId = applicationId;

                if (template.Code != null)
                {
                    templateOld.Code = template.Code;
                }
                if (template.Name != null)
                {
                    templateOld.Name = template.Name;
                }
                if (template.Type != null)
                {
                    templateOld.Type = template.Type;
                }
                if (template.Description != null)
                {
                    templateOld.Description = template.Description;
                }
                if (template.EstimateTime != null)
                {
                    templateOld.EstimateTime = template.EstimateTime;
                }
                if (template.ActualTime != null)
                {
                    templateOld.ActualTime = template.ActualTime;
                }
                if (template.FromDate != null)
                {
                    templateOld.FromDate = template.FromDate;
                }
                if (template.ToDate != null)
                {
                    templateOld.ToDate = template.ToDate;
                }
                if (template.FinishDate != null)
                {
                    templateOld.FinishDate = template.FinishDate;
                }
                if (template.ManagementObj != null)
                {
                    templateOld.ManagementObj = template.ManagementObj;
                }
                if (template.OwnerObj != null)
                {
                    templateOld.OwnerObj = template.OwnerObj;
                }
                if (template.SupervisorObj != null)
                {
                    templateOld.SupervisorObj = template.SupervisorObj;
                }
                if (template.CoordinatorObj != null)
                {
                    templateOld.CoordinatorObj = template.CoordinatorObj;
                }
                if (template.AssigneeObj != null)
                {
                    templateOld.AssigneeObj = template.AssigneeObj;
                }
                if (template.LabelsObjs != null)
                {
                    templateOld.LabelsObjs = template.LabelsObjs;
                }
                if (template.MetadataContentObjs != null)
                {
                    templateOld.MetadataContentObjs = template.MetadataContentObjs;
                }
                if (template.TemplateContent != null)
                {
                    templateOld.TemplateContent = template.TemplateContent;
                }              


                // ParentId is compared directly, so moving a template to or from a null parent
                // counts as a change and triggers a reorder.
                if (template.ParentId != templateOld.ParentId)
                {
                    templateOld.ParentId = template.ParentId;
                    reorder = true;
                }

                //audit log
                templateOld.LastModifiedOnDate = DateTime.Now;
                templateOld.LastModifiedByUserId = actorId;

                // Update attaches the untracked stored entity and marks it modified so
                // SaveChangesAsync writes it.
                _dbContext.ProjectTemplates.Update(templateOld);
            }

            //save change
            await _dbContext.SaveChangesAsync();

            // The reorder runs after SaveChangesAsync so the database command sees the inserted or
            // moved row.
            if (reorder)
            {
                await ReorderTemplates(applicationId);
            }
            //Invalid cache
            InvalidCache(applicationId, template.Id);
            // On update the merged stored object is returned, not the partial input.
            return templateOld ?? template;
        }

        public virtual async Task<ProjectTemplate> DeleteAsync(Guid applicationId, Guid templateId)
        {
            var template = await FindAsync(applicationId, templateId);
            if (template == null)
            {
                // A missing template, or one from another application, ends with an
                // ArgumentException.
                throw new ArgumentException("TaskNotFound");
            }

            //remove template
            _dbContext.ProjectTemplates.RemoveRange(template);
            //save db
            await _dbContext.SaveChangesAsync();

            await ReorderTemplates(applicationId);

            //Invalid cache
            InvalidCache(applicationId, templateId);

            return template;
        }

        /// <summary>
        /// Ids that do not exist or belong to another application are skipped silently, and only
        /// the templates actually found are returned.
        /// </summary>
        public virtual async Task<List<ProjectTemplate>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            //get project templates
            var templates = await _dbContext.ProjectTemplates.Where(p => p.ApplicationId == applicationId && deleteIds.Contains(p.Id)).ToListAsync();

            //remove project template                
            _dbContext.ProjectTemplates.RemoveRange(templates);

            //save db
            await _dbContext.SaveChangesAsync();

            // The reorder runs even when no template matched.
            await ReorderTemplates(applicationId);

            // Every requested id is dropped from the cache, including ones that matched nothing.
            foreach (var item in deleteIds)
            {
                //Invalid cache
                InvalidCache(applicationId, item);
            }
            return templates;
        }

        /// <summary>
        /// Returns false when no template has the code, and true when the code exists and no id is
        /// given. Otherwise it returns true only when the holder's id differs, so a template that
        /// keeps its own code passes.
        /// </summary>
        public virtual async Task<bool> IsCodeExist(Guid applicationId, string templateCode, Guid? templateId)
        {
            var template = await FindAsync(applicationId, templateCode);

            if (template == null)
            {
                return false;
            }

            if (templateId == null || templateId == Guid.Empty)
            {
                return true;
            }
            return template.Id != templateId;
        }

        /// <summary>
        /// Calls the database command "TemplateReorder" with the application id as its only
        /// parameter.
        /// </summary>
        public virtual async Task ReorderTemplates(Guid applicationId)
        {
            List<SqlParameter> parms = new List<SqlParameter> {
                    new SqlParameter { ParameterName = "@ApplicationId", Value = applicationId },
                };

            await _dbContext.ExecuteCommand("TemplateReorder", parms);
        }
        #endregion
        /// <summary>
        /// Dropping the entry makes the next FindAsync for this id read the database again.
        /// </summary>
        private void InvalidCache(Guid applicationId, Guid id)
        {
            //generate cache key
            string cacheKey = BuildCacheKey(applicationId, id);
            _cacheService.Remove(cacheKey);
        }

        /// <summary>
        /// Builds keys of the form "template-{applicationId}-{id}", so the same template id in two
        /// applications gets separate entries.
        /// </summary>
        private string BuildCacheKey(Guid applicationId, Guid id)
        {
            return $"{CachePrefix}{applicationId}-{id}";
        }
    }
}
