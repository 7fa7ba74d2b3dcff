/*
 * Declares how PmTask entities become TaskViewModel or TemplateTaskModel results, and how
 * TaskBaseModel requests become PmTask entities, all asynchronously. Create comes in three
 * parallel families: one for a single task, one for a sequence and one for a Pagination page. Each
 * family widens its parameters in a fixed order, with the flags first and the RequestUser actor
 * last; only the single-task family takes includeRelation. A second interface turns related-task
 * models into PmTaskRelation entities for a given id.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public interface ITaskModelFactory
    {
        Task<TaskViewModel> Create(PmTask task);
        /// <summary>
        /// Goes the opposite way to ITemplateModelFactory.ConvertToPmTask: it turns a PmTask into a
        /// TemplateTaskModel rather than building a PmTask from one.
        /// </summary>
        Task<TemplateTaskModel> CreateTemplate(PmTask task);
        Task<TaskViewModel> Create(PmTask task, RequestUser actor);
        Task<TaskViewModel> Create(PmTask task, bool includeRelation, RequestUser actor);
        Task<TaskViewModel> Create(PmTask task, bool includeRelation, bool verifyStatus, RequestUser actor);
        Task<TaskViewModel> Create(PmTask task, bool includeRelation, bool verifyStatus, bool getExtendProperty, RequestUser actor);

        Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks);
        Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, bool verifyStatus);
        Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, RequestUser actor);
        /// <summary>
        /// TaskService.PatchUpdateAsync calls this overload with verifyStatus set to true to build
        /// the view models of the tasks it has just updated.
        /// </summary>
        Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, bool verifyStatus, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, bool verifyStatus, bool getExtendProperty, RequestUser actor);

        Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage);
        Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, bool verifyStatus);
        Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, RequestUser actor);
        Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, bool verifyStatus, RequestUser actor);
        Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, bool verifyStatus, bool getExtendProperty, RequestUser actor);

        Task<PmTask> ConvertToPmTask(TaskBaseModel model);
        Task<IEnumerable<PmTask>> ConvertToPmTask(IEnumerable<TaskBaseModel> models);
    }

    public interface ITaskRelationModelFactory
    {
        Task<PmTaskRelation> ConvertToPmTaskRelation(Guid id, RelatedTaskModel model);
        Task<IEnumerable<PmTaskRelation>> ConvertToPmTaskRelations(Guid id, IEnumerable<RelatedTaskModel> models);
    }
}
