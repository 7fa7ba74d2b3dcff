namespace GALREVAN.ProjectManagement.Business
{
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.ProjectManagement.Entities;

    /// <summary>
    /// Hook run before a task is saved. It sees only the old and new task, without application id
    /// or actor.
    /// </summary>
    public interface ITaskBeforeSaveInterceptor
    {
        int Order { get; }

        /// <summary>
        /// Called task async before saving a Task.
        /// </summary>
        /// <returns></returns>
        Task Intercept(PmTask oldTask, PmTask newTask);
    }
}
