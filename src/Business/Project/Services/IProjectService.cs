/*
 * Declares project operations for callers that act as a RequestUser, while the repository contract
 * takes plain actor ids. Reads and saves return ProjectViewModel results, while deletes and
 * cloning return PmProject entities. Deletes work by id or by code, singly or in bulk, and each
 * has an overload with a reorder flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public interface IProjectService
    {
        /// <summary>
        /// Through nameof, each constant's value is its own name, which gives string error keys
        /// such as ProjectContainsChildrenNotDone.
        /// </summary>
        public const string ProjectNotFound = nameof(IProjectService.ProjectNotFound);
        public const string ProjectCodeExist = nameof(IProjectService.ProjectCodeExist);
        public const string ProjectContainsChildren = nameof(IProjectService.ProjectContainsChildren);
        public const string ProjectContainsChildrenNotDone = nameof(IProjectService.ProjectContainsChildrenNotDone);

        Task<Pagination<ProjectViewModel>> GetAllAsync(Guid applicationId, ProjectQueryModel queryModel, RequestUser user);
        Task<ProjectViewModel> FindAsync(Guid applicationId, Guid projectId, RequestUser user);
        Task<ProjectViewModel> FindAsyncByObjectId(Guid applicationId, Guid objectId, RequestUser user);
        Task<ProjectViewModel> FindByCodeAsync(Guid applicationId, string code, RequestUser user);

        /// <summary>
        /// Saving one project yields one view model; the sequence overloads below return a sequence
        /// of view models.
        /// </summary>
        Task<ProjectViewModel> SaveAsync(Guid applicationId, PmProject project, RequestUser actor);
        Task<ProjectViewModel> SaveAsync(Guid applicationId, PmProject project, bool reorder, RequestUser actor);
        Task<IEnumerable<ProjectViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, RequestUser actor);
        Task<IEnumerable<ProjectViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, bool reorder, RequestUser actor);

        Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, RequestUser actor);
        Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, bool reorder, RequestUser actor);
        Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, RequestUser actor);
        Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, bool reorder, RequestUser actor);

        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor);
        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder, RequestUser actor);
        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, RequestUser actor);
        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, bool reorder, RequestUser actor);
        
        /// <summary>
        /// Takes the id of the source project and the code to give the copy, and returns a
        /// PmProject.
        /// </summary>
        Task<PmProject> CloneAsync(Guid applicationId, Guid projectId, string newProjectCode, RequestUser actor);
        /// <summary>
        /// Builds tasks for a project from a template and returns them as view models; the next
        /// overload takes the template and the project by id instead of as objects.
        /// </summary>
        Task<IEnumerable<TaskViewModel>> GenerateTaskProjectByTemplateAsync(Guid applicationId, PmProject project, ProjectTemplate projectTemp, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> GenerateTaskProjectByTemplateAsync(Guid applicationId, Guid tempId, Guid projectId, RequestUser actor);
    }
}
