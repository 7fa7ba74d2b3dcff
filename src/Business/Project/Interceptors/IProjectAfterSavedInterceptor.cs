namespace GALREVAN.ProjectManagement.Business
{
    using System;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;

    /// <summary>
    /// Hook run after a project is created or updated. It gets both the previous and the saved
    /// state plus the actor, so it can react to what changed.
    /// </summary>
    public interface IProjectAfterSavedInterceptor
    {
        int Order { get; }

        /// <summary>
        /// Called task async after creating or updating a project.
        /// </summary>
        /// <returns></returns>
        Task Intercept(Guid applicationId, PmProject oldProject, PmProject updatedProject, RequestUser actor);
    }
}
