/*
 * Declares template operations for an application: paging and lookup, saving with an acting
 * RequestUser, deletion, cloning, and moving task structures between tasks and templates. The
 * export methods take a task id and a target ProjectTemplate and return a ProjectTemplate.
 * ImportFromTemplate goes the other way and returns TaskViewModel results under a parent task.
 */
namespace GALREVAN.ProjectManagement.Business
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.Framework.Common;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;

    public interface IProjectTemplateService
    {
        /// <summary>
        /// Its value is the text TemplateNotFound, through nameof.
        /// </summary>
        public const string TemplateNotFound = nameof(IProjectTemplateService.TemplateNotFound);

        Task<Pagination<ProjectTemplate>> GetAllAsync(Guid applicationId, TemplateQueryModel queryModel);
        Task<ProjectTemplate> FindAsync(Guid applicationId, Guid templateId);
        Task<ProjectTemplate> FindAsync(Guid applicationId, string templateCode);

        Task<ProjectTemplate> SaveAsync(Guid applicationId, ProjectTemplate template, RequestUser actor);

        /// <summary>
        /// Saving, cloning, exporting and importing all take an acting user, but deletion takes
        /// none.
        /// </summary>
        Task<ProjectTemplate> DeleteAsync(Guid applicationId, Guid templateId);
        Task<List<ProjectTemplate>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);

        Task<ProjectTemplate> CloneAsync(Guid applicationId, Guid templateId, TaskTemplateRequestModel model, RequestUser actor);
        Task<ProjectTemplate> ExportTemplate(Guid applicationId, Guid taskId, ProjectTemplate template, RequestUser actor);
        Task<ProjectTemplate> ExportTaskTemplate(Guid applicationId, Guid taskId, ProjectTemplate template, RequestUser actor);
        Task<ProjectTemplate> ExportChilrenToTemplate(Guid applicationId, Guid taskId, ProjectTemplate template, RequestUser actor);

        Task<IEnumerable<TaskViewModel>> ImportFromTemplate(Guid applicationId, Guid parentTaskId, ImportTaskRequestModel model,
            RequestUser actor);
    }
}
