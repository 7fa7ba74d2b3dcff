/*
 * Converts project template entities into view models and converts request models into template
 * entities and tasks, with each mapping wrapped in a task. The single-template Create is applied
 * to each item by the collection and page overloads through SelectAsync, and the list form of
 * ConvertToPmTask reuses the single-item version the same way.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ProjectManagement.Business
{
    public class TemplateModelFactory:ITemplateModelFactory
    {
        public TemplateModelFactory()
        {
        }

        /// <summary>
        /// Mapping runs synchronously, so the returned task has already completed when the method
        /// returns.
        /// </summary>
        public async Task<TemplateViewModel> Create(ProjectTemplate temp)
        {
            return PmMapperUtils.PmTaskMapper().Map<ProjectTemplate, TemplateViewModel>(temp);
        }

        public async Task<IEnumerable<TemplateViewModel>> Create(IEnumerable<ProjectTemplate> templates)
        {
            var viewModels = await templates.SelectAsync(async x => await Create(x));
            return viewModels.ToList();
        }

        public async Task<Pagination<TemplateViewModel>> Create(Pagination<ProjectTemplate> tempPage)
        {
            // Paging metadata is copied unchanged and only Content is converted; for example,
            // TotalRecords 42, CurrentPage 2 and PageSize 10 stay 42, 2 and 10.
            var res = new Pagination<TemplateViewModel>(tempPage.TotalRecords, tempPage.CurrentPage, tempPage.PageSize);
            var viewModels = await tempPage.Content.SelectAsync(async x => await Create(x));
            res.Content = viewModels.ToList();
            return res;
        }

        public Task<ProjectTemplate> ConvertToProjectTemplate(TemplateResquestModel model)
        {
            // Returns an already completed task that holds the mapped entity.
            return Task.FromResult(PmMapperUtils.PmTaskMapper().Map<TemplateResquestModel, ProjectTemplate>(model));
        }
        public async Task<PmTask> ConvertToPmTask(TemplateTaskModel model)
        {
            return await Task.FromResult(PmMapperUtils.PmTaskMapper().Map<TemplateTaskModel, PmTask>(model));
        }
        public async Task<IEnumerable<PmTask>> ConvertToPmTask(IEnumerable<TemplateTaskModel> models)
        {
            return await models.SelectAsync(async x => await ConvertToPmTask(x));
        }
    }
}
