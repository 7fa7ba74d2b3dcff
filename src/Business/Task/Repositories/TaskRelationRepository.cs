/*
 * Reads and writes task relation records through the EF Core context, and caches single-record
 * lookups under a key made from the application id and the relation id. Queries by task match the
 * task on either side of a relation. Every save and delete path commits with SaveChangesAsync and
 * then removes the cache entries of the affected ids, so later FindAsync calls reload from the
 * database. The save paths call FindAsync to decide between inserting a new row and updating a
 * loaded one, and they stamp the actor and local time into the audit fields.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Services.Cache;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Entities;

namespace GALREVAN.ProjectManagement.Business;

/// <summary>
/// PmTaskRelation 仓储实现
/// </summary>
public class TaskRelationRepository : ITaskRelationRepository {
    /// <summary>
    /// Fixed start of every cache key, so for application A and relation R the key is
    /// "task-relation-A-R" in the default Guid string form.
    /// </summary>
    private const string CachePrefix = "task-relation-";
    private readonly ProjectMngDbContext _dataContext;
    private readonly ICacheService _cacheService;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="dataContext">数据库上下文</param>
    /// <param name="cacheService">缓存服务</param>
    public TaskRelationRepository(ProjectMngDbContext dataContext, ICacheService cacheService) {
        _dataContext = dataContext;
        _cacheService = cacheService;
    }

    /// <summary>
    /// 根据任务Id获取任务的所有关联关系（作为主任务或从任务）
    /// </summary>
    /// <remarks>
    /// 查询任务相关的所有关联关系，包括任务作为主任务（Object1Key）和从任务（Object2Key）的情况
    /// </remarks>
    /// <param name="applicationId">应用ID</param>
    /// <param name="taskId">任务ID</param>
    /// <returns>关联关系列表</returns>
    public virtual async Task<IEnumerable<PmTaskRelation>> GetByTaskAsync(
        Guid applicationId, Guid taskId) {
        // Object1Key is compared as a Guid and Object2Key against the task id's string form, so a
        // task is matched whether it sits on the first or the second side; rows from other
        // applications are excluded.
        return await _dataContext.TaskRelations
            .Where(x => x.ApplicationId == applicationId &&
                       (x.Object1Key == taskId || x.Object2Key == taskId.ToString()))
            .ToListAsync();
    }

    /// <summary>
    /// 根据关联关系Id获取关联关系
    /// </summary>
    /// <param name="applicationId">应用ID</param>
    /// <param name="relationId">关联关系Id</param>
    /// <returns>关联关系</returns>
    public virtual async Task<PmTaskRelation> FindAsync(Guid applicationId, Guid relationId) {
        var cacheKey = BuildCacheKey(applicationId, relationId);
        // On a cache miss this loads the row matching both application and id. The cached value
        // stays until InvalidCache removes the key, which each save and delete method here does
        // after it commits.
        return await _cacheService.GetOrCreate(cacheKey, async () => {
                                                   return await _dataContext.TaskRelations
                                                                            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId &&
                                                                                                      x.Id == relationId);
                                               });
    }

    /// <inheritdoc />
    public virtual async Task<PmTaskRelation> SaveAsync(
        Guid applicationId, PmTaskRelation relation, Guid actorId) {
        // 使用批量保存方法保存单个关联关系
        var result = await SaveAsync(applicationId, new[] { relation }, actorId);

        // 返回保存后的关联关系
        return result.FirstOrDefault();
    }

    /// <inheritdoc />
    public virtual async Task<IEnumerable<PmTaskRelation>> SaveAsync(
        Guid applicationId, IEnumerable<PmTaskRelation> relations, Guid actorId) {
        // 先批量删除旧的关联关系
        var taskIds = relations.Select(x => x.Object1Key);
        var oldRelations = await _dataContext.TaskRelations
                                 .Where(x => x.ApplicationId == applicationId && taskIds.Contains(x.Id))
                                 .ToListAsync();
        // The removal is only queued here; it is committed together with the inserts and updates
        // by the single SaveChangesAsync below.
        _dataContext.TaskRelations.RemoveRange(oldRelations);

        foreach (var relation in relations) {
            // The existence check goes through the cached lookup, so the record may be served from
            // the cache rather than read from the database.
            var exist = await FindAsync(applicationId, relation.Id);
            if (exist == null) {
                // An empty id marks a new record; it gets a fresh Guid before Add so it can be
                // invalidated and returned by that id. These assignments change the caller's
                // objects in place.
                if (relation.Id == Guid.Empty) {
                    relation.Id = Guid.NewGuid();
                }

                relation.ApplicationId = applicationId;
                relation.CreatedOnDate = DateTime.Now;
                relation.CreatedByUserId = actorId;
                relation.LastModifiedOnDate = DateTime.Now;
                relation.LastModifiedByUserId = actorId;
                _dataContext.TaskRelations.Add(relation);
            }
            else {
                // 更新所有正常字段
                exist.Object1Key = relation.Object1Key;
                exist.Object1Name = relation.Object1Name;
                exist.Object2Key = relation.Object2Key;
                exist.Object2Name = relation.Object2Name;
                exist.RelationTypeValue = relation.RelationTypeValue;
                exist.RelationType = relation.RelationType;
                exist.MetadataContent = relation.MetadataContent;
                exist.MetaContentType = relation.MetaContentType;
                // The Id, ApplicationId and creation stamps of the loaded row are left as they
                // were; only the copied fields and the modification stamp change.
                exist.LastModifiedOnDate = DateTime.Now;
                exist.LastModifiedByUserId = actorId;
                _dataContext.TaskRelations.Update(exist);
            }
        }

        // One commit covers the queued removals, inserts and updates together.
        await _dataContext.SaveChangesAsync();

        // 缓存失效
        foreach (var id in relations.Select(x => x.Id)) {
            // Runs after the commit and uses the incoming ids, which by now include any ids
            // generated above.
            InvalidCache(applicationId, id);
        }

        // Returns the caller's sequence with ids and audit fields filled in for new records, not
        // the tracked rows that were updated.
        return relations;
    }

    /// <inheritdoc />
    public virtual async Task<IEnumerable<PmTaskRelation>> SaveAsync(
        Guid applicationId, IEnumerable<PmTaskRelation> relations, Guid taskId, Guid actorId) {
        // 先批量删除旧的关联关系
        var oldRelations = await _dataContext.TaskRelations
                                 .Where(x => x.ApplicationId == applicationId &&
                                             (x.Object1Key == taskId || x.Object2Key == taskId.ToString()))
                                 .ToListAsync();
        _dataContext.TaskRelations.RemoveRange(oldRelations);
        // The deletion of every relation touching the task is committed on its own, and those
        // cache entries are cleared, before the new set is written by the second SaveChangesAsync.
        await _dataContext.SaveChangesAsync();
        foreach (var id in oldRelations.Select(x => x.Id)) {
            InvalidCache(applicationId, id);
        }
        foreach (var relation in relations) {
            // Because the touching rows were just deleted and uncached, a passed relation whose id
            // belonged to one of them is not found and is re-added as new, getting fresh creation
            // stamps.
            var exist = await FindAsync(applicationId, relation.Id);
            if (exist == null) {
                if (relation.Id == Guid.Empty) {
                    relation.Id = Guid.NewGuid();
                }

                relation.ApplicationId = applicationId;
                relation.CreatedOnDate = DateTime.Now;
                relation.CreatedByUserId = actorId;
                relation.LastModifiedOnDate = DateTime.Now;
                relation.LastModifiedByUserId = actorId;
                _dataContext.TaskRelations.Add(relation);
            }
            else {
                // 更新所有正常字段
                exist.Object1Key = relation.Object1Key;
                exist.Object1Name = relation.Object1Name;
                exist.Object2Key = relation.Object2Key;
                exist.Object2Name = relation.Object2Name;
                exist.RelationTypeValue = relation.RelationTypeValue;
                exist.RelationType = relation.RelationType;
                exist.MetadataContent = relation.MetadataContent;
                exist.MetaContentType = relation.MetaContentType;
                exist.LastModifiedOnDate = DateTime.Now;
                exist.LastModifiedByUserId = actorId;
                _dataContext.TaskRelations.Update(exist);
            }
        }

        await _dataContext.SaveChangesAsync();

        // 缓存失效
        foreach (var id in relations.Select(x => x.Id)) {
            InvalidCache(applicationId, id);
        }

        return relations;
    }

    /// <inheritdoc />
    public virtual async Task<IEnumerable<PmTaskRelation>> DeleteByTaskAsync(Guid applicationId, Guid taskId) {
        // Uses the same two-sided match as GetByTaskAsync, so relations where the task is either
        // object are removed.
        var deletedRelations = await _dataContext.TaskRelations
                                                 .Where(x => x.ApplicationId == applicationId &&
                                                             (x.Object1Key == taskId || x.Object2Key == taskId.ToString()))
                                                 .ToListAsync();

        _dataContext.TaskRelations.RemoveRange(deletedRelations);
        await _dataContext.SaveChangesAsync();

        // 缓存失效
        foreach (var id in deletedRelations.Select(x => x.Id)) {
            // Only the ids of rows actually found and deleted are invalidated here.
            InvalidCache(applicationId, id);
        }

        return deletedRelations;
    }

    /// <inheritdoc />
    public virtual async Task<IEnumerable<PmTaskRelation>> DeleteAsync(Guid applicationId, Guid deleteId) {
        // Wraps the single id in an array, so the result is a list holding zero or one deleted
        // relation.
        return await DeleteManyAsync(applicationId, new[] { deleteId });
    }

    /// <inheritdoc />
    public virtual async Task<IEnumerable<PmTaskRelation>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds) {
        // EF Core translates the array Contains into an IN-style filter; ids with no row in this
        // application are simply not matched.
        var deletedRelations = await _dataContext.TaskRelations
                                                 .Where(x => x.ApplicationId == applicationId && deleteIds.Contains(x.Id))
                                                 .ToListAsync();

        _dataContext.TaskRelations.RemoveRange(deletedRelations);
        await _dataContext.SaveChangesAsync();

        // 缓存失效
        foreach (var id in deleteIds) {
            // Every requested id is invalidated, including ids that matched no row, while only the
            // rows actually deleted are returned; an empty array deletes nothing and returns an
            // empty list.
            InvalidCache(applicationId, id);
        }

        return deletedRelations;
    }

    /// <summary>
    /// 构建缓存键
    /// </summary>
    /// <param name="applicationId">应用ID</param>
    /// <param name="id">实体id</param>
    /// <returns>缓存键</returns>
    private string BuildCacheKey(Guid applicationId, Guid id) {
        return CachePrefix + applicationId.ToString() + "-" + id.ToString();
    }

    /// <summary>
    /// 缓存失效
    /// </summary>
    /// <param name="applicationId">应用ID</param>
    /// <param name="id">实体id</param>
    private void InvalidCache(Guid applicationId, Guid id) {
        var cacheKey = BuildCacheKey(applicationId, id);
        // This is the only place cache entries are removed; every write method calls it after its
        // commit.
        _cacheService.Remove(cacheKey);
    }
}
