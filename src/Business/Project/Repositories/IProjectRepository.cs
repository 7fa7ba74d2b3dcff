/*
 * Declares storage access for PmProject entities, scoped by an application identifier. It covers
 * listing, paging, lookup by id, object id or code, moving through the tree via ancestors and
 * descendants, saving, deleting and reordering. Several operations have an overload that adds a
 * reorder or ignoreCache flag beside a shorter form without it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public interface IProjectRepository
    {
        /// <summary>
        /// nameof makes the value the text ProjectNotFound, so renaming the constant also changes
        /// the string that callers may compare against.
        /// </summary>
        public const string ProjectNotFound = nameof(ProjectNotFound);

        Task<IEnumerable<PmProject>> ListAllAsync(Guid applicationId, ProjectQueryModel queryModel);
        Task<IEnumerable<PmProject>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> projectIds);
        Task<IEnumerable<PmProject>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> projectIds, bool ignoreCache);

        Task<Framework.Common.Pagination<PmProject>> GetAllAsync(Guid applicationId, ProjectQueryModel queryModel);

        Task<PmProject> FindAsync(Guid applicationId, Guid projectId);
        Task<PmProject> FindAsync(Guid applicationId, Guid projectId, bool ignoreCache);    

        Task<PmProject> FindAsyncByObjectId(Guid applicationId, Guid objectId);
        Task<PmProject> FindByCodeAsync(Guid applicationId, string code);

        /// <summary>
        /// The id is nullable here and in GetDescendants, so callers may pass no id at all.
        /// </summary>
        Task<IEnumerable<PmProject>> GetAncestors(Guid applicationId, Guid? childId);

        Task<IEnumerable<PmProject>> GetDescendants(Guid applicationId, Guid? parentId);

        /// <summary>
        /// Saving takes a batch and returns a sequence of projects; the actor id is nullable for
        /// saves, while every delete overload requires one.
        /// </summary>
        Task<IEnumerable<PmProject>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, Guid? actorId);
        Task<IEnumerable<PmProject>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, bool reorder, Guid? actorId);
        
        Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, Guid actorId);
        Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, bool reorder, Guid actorId);
        Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, Guid actorId);
        Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, bool reorder, Guid actorId);

        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, Guid actorId);
        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder, Guid actorId);
        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, Guid actorId);
        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, bool reorder, Guid actorId);

        Task ReorderProjects(Guid applicationId);
    }
}
