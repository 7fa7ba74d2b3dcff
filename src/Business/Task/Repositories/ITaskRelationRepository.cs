/*
 * Declares how task relations are stored and read: a task's relations or one relation by id,
 * saving one or many relations with the acting user's id, replacing the whole set of one task, and
 * deleting by task, by one id or by several ids.
 */
using GALREVAN.ProjectManagement.Entities;

namespace GALREVAN.ProjectManagement.Business
{
    public interface ITaskRelationRepository
    {
        Task<IEnumerable<PmTaskRelation>> GetByTaskAsync(Guid applicationId, Guid taskId);
        Task<PmTaskRelation> FindAsync(Guid applicationId, Guid relationId);

        /// <summary>
        /// Each save overload takes the acting user's id as a plain Guid, not a request user.
        /// </summary>
        Task<PmTaskRelation> SaveAsync(Guid applicationId, PmTaskRelation relation, Guid actorId);
        Task<IEnumerable<PmTaskRelation>> SaveAsync(Guid applicationId, IEnumerable<PmTaskRelation> relations, Guid actorId);
        /// <summary>Replaces the relations of the task with the given ones.</summary>
        Task<IEnumerable<PmTaskRelation>> SaveAsync(Guid applicationId, IEnumerable<PmTaskRelation> relations, Guid taskId, Guid actorId);

        Task<IEnumerable<PmTaskRelation>> DeleteByTaskAsync(Guid applicationId, Guid taskId);
        Task<IEnumerable<PmTaskRelation>> DeleteAsync(Guid applicationId, Guid deleteId);
        Task<IEnumerable<PmTaskRelation>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);
    }
}
