namespace GALREVAN.ProjectManagement.Business
{
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;

    /// <summary>
    /// Hook run before a project is saved. It gets only the old and new project, with no
    /// application id or actor.
    /// </summary>
    public interface IProjectBeforeSaveInterceptor
    {
        int Order { get; }

        /// <summary>
        /// Called task async before saving a project.
        /// </summary>
        /// <returns></returns>
        Task Intercept(PmProject oldProject, PmProject newProject);
    }
}
