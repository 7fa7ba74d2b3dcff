/*
 * Declares the contract that turns PmProject entities into ProjectViewModel objects and turns
 * ProjectRequestModel input back into PmProject entities, all asynchronously. Each output shape
 * (one project, a sequence or a Pagination page) has four overloads. They are formed from the same
 * two optional inputs: a checkStatusByToDate flag and the acting RequestUser.
 */
namespace GALREVAN.ProjectManagement.Business
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;
    using GALREVAN.Framework.Business;
    using GALREVAN.Framework.Common;

    public interface IProjectModelFactory
    {
        /// <summary>
        /// Create the new project view model from a project
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        Task<ProjectViewModel> Create(PmProject project);
        Task<ProjectViewModel> Create(PmProject project, RequestUser actor);
        /// <summary>
        /// This is the widest single-project form; the shorter overloads above leave out the flag,
        /// the actor or both.
        /// </summary>
        Task<ProjectViewModel> Create(PmProject project, bool checkStatusByToDate, RequestUser actor);

        /// <summary>
        /// Create the new project view model collection from a project collection
        /// </summary>
        /// <param name="projects"></param>
        /// <returns></returns>
        Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects);
        /// <summary>
        /// The sequence overloads take the same options as the single-project ones.
        /// </summary>
        Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects, bool checkStatusByToDate);
        Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects, RequestUser actor);
        Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects, bool checkStatusByToDate, RequestUser actor);

        Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage);
        Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage, bool checkStatusByToDate);
        Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage, RequestUser actor);
        Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage, bool checkStatusByToDate, RequestUser actor);

        /// <summary>
        /// Converts in the opposite direction, from request models to entities; the next overload
        /// does the same for a sequence of models.
        /// </summary>
        Task<PmProject> ConvertToPmProject(ProjectRequestModel model);
        Task<IEnumerable<PmProject>> ConvertToPmProject(IEnumerable<ProjectRequestModel> models);
    }
}
