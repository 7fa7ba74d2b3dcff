namespace GALREVAN.ProjectManagement.Business
{
    using System;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.ProjectManagement.Entities;

    /// <summary>
    /// Hook run after a task is deleted; it receives the removed task and the actor.
    /// </summary>
    public interface ITaskAfterDeletedInterceptor
    {
        int Order { get; }

        /// <summary>
        /// Called task async after deleting a Task.
        /// </summary>
        /// <returns></returns>
        Task Intercept(Guid applicationId, PmTask deletedTask, RequestUser actor);
    }
}
