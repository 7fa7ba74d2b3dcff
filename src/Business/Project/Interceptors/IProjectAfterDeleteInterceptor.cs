namespace GALREVAN.ProjectManagement.Business
{
    using System;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.ProjectManagement.Entities;

    /// <summary>
    /// Hook run after a project is deleted; it receives the removed project and the requesting
    /// user. Order ranks it among other after-delete interceptors.
    /// </summary>
    public interface IProjectAfterDeleteInterceptor
    {
        int Order { get; }

        /// <summary>
        /// Called task async after deleting a project.
        /// </summary>
        /// <returns></returns>
        Task Intercept(Guid applicationId, PmProject deletedProject, RequestUser user);
    }
}
