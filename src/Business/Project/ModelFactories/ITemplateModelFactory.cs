/*
 * Declares the asynchronous conversions of project templates: into TemplateViewModel results for
 * one template, a sequence or a Pagination page, and from request models into ProjectTemplate and
 * PmTask entities.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public interface ITemplateModelFactory
    {
        Task<TemplateViewModel> Create(ProjectTemplate temp);
        Task<IEnumerable<TemplateViewModel>> Create(IEnumerable<ProjectTemplate> templates);
        Task<Pagination<TemplateViewModel>> Create(Pagination<ProjectTemplate> tempPage);

        Task<ProjectTemplate> ConvertToProjectTemplate(TemplateResquestModel model);
        Task<PmTask> ConvertToPmTask(TemplateTaskModel model);
        Task<IEnumerable<PmTask>> ConvertToPmTask(IEnumerable<TemplateTaskModel> models);
    }
}
