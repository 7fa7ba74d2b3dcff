using GALREVAN.Framework.Services.Cache;
using GALREVAN.ProjectManagement.Business.Configs;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.ProjectManagement.Business
{
    /// <summary>What the project and task repositories share: the list filters, metadata, ACL and column lists.</summary>
    public class PmBaseRepository
    {
        private readonly ProjectMngDbContext _dbContext;

        public PmBaseRepository(IConfiguration configuration, StatusByDateSettings statusByDateSettings,
            ProjectMngDbContext dbContext, ICacheService cacheService)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// The filters of the query model, on mapped columns, and, when it names an actor, only the rows where the
        /// actor's id or one of its roles stands among the row's users or in its ACL.
        /// </summary>
        protected virtual IQueryable<T> BuildGetAllQuery<T>(IQueryable<T> query, PmBaseQueryModel q) where T : PmBaseEntity
        {
            if (q.Id.HasValue)
            {
                query = query.Where(x => x.Id == q.Id.Value);
            }
            if (q.ListId != null && q.ListId.Any())
            {
                query = query.Where(x => q.ListId.Contains(x.Id));
            }
            if (q.ParentId.HasValue)
            {
                query = query.Where(x => x.ParentId == q.ParentId);
            }
            if (q.StatusObjs != null && q.StatusObjs.Any())
            {
                var statuses = q.StatusObjs.Select(x => (int)x).ToList();
                query = query.Where(x => statuses.Contains(x.Status));
            }
            if (q.RefObjectId.HasValue)
            {
                query = query.Where(x => x.ObjectId == q.RefObjectId);
            }
            if (q.ActorUser.HasValue)
            {
                var visible = PredicateBuilder.New<T>(false);
                foreach (var actor in (q.ActorInfo ?? new List<string>()).Prepend(q.ActorUser.Value.ToString()))
                {
                    var token = JsonColumn.Write(actor);
                    visible = visible.Or(x => x.Owner.Contains(token) || x.Management.Contains(token) || x.Supervisor.Contains(token)
                        || x.Coordinator.Contains(token) || x.Assignee.Contains(token) || x.Viewer.Contains(token) || x.ACL.Contains(token));
                }
                query = query.Where(visible);
            }
            return query;
        }

        /// <summary>Gives each metadata item that has none an id, so that it keeps one in MetadataContent.</summary>
        protected virtual Task SaveMetadataAsync<T>(Guid applicationId, string objectType, IEnumerable<T> entities) where T : PmBaseEntity
        {
            foreach (var item in entities.Where(x => x.MetadataContentObjs != null).SelectMany(x => x.MetadataContentObjs).Where(x => x.Id == Guid.Empty))
            {
                item.Id = Guid.NewGuid();
            }
            return Task.CompletedTask;
        }

        /// <summary>Puts each entity's own users into its ACL, beside those it inherited.</summary>
        protected virtual Task SaveAclObjectAsync<T>(Guid applicationId, string objectType, IEnumerable<T> entities) where T : PmBaseEntity
        {
            foreach (var entity in entities)
            {
                entity.ACLObject = (entity.ACLObject ?? new List<string>()).Union(AclObjectBuilder.Users(entity)).ToList();
            }
            return Task.CompletedTask;
        }

        /// <summary>Clears the metadata and ACL of the rows of objectType (an entity name) with the given ids.</summary>
        protected virtual async Task DeleteMetadataAndAcl(Guid applicationId, string objectType, string[] ids)
        {
            var table = _dbContext.Model.GetEntityTypes().First(x => x.ClrType.Name == objectType).GetTableName();
            var idParameters = string.Join(", ", ids.Select((_, i) => $"{{{i + 1}}}"));
            await _dbContext.Database.ExecuteSqlRawAsync(
                $"UPDATE {table} SET [ACL] = NULL, [MetadataContent] = NULL WHERE [ApplicationId] = {{0}} AND [Id] IN ({idParameters})",
                ids.Prepend(applicationId.ToString()));
        }

        protected string BuildSelectAllColumnsProject()
        {
            return BuildSelectAllColumns<PmProject>();
        }

        protected string BuildSelectAllColumnsTask()
        {
            return BuildSelectAllColumns<PmTask>();
        }

        private string BuildSelectAllColumns<T>()
        {
            return string.Join(", ", _dbContext.Model.FindEntityType(typeof(T)).GetProperties().Select(x => $"[{x.GetColumnName()}]"));
        }
    }
}
