namespace GALREVAN.ProjectManagement.Business
{
    using System;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;

    /// <summary>
    /// Hook run after a task is created or updated, with the old task, the saved task and the
    /// actor.
    /// </summary>
    public interface ITaskAfterSavedInterceptor
    {
        int Order { get; }

        /// <summary>
        /// Called task async after creating or updating a Task.
        /// </summary>
        /// <returns></returns>
        Task Intercept(Guid applicationId, PmTask oldTask, PmTask updatedTask, RequestUser actor);
    }
}
