/*
 * Converts project entities into view models, and project request models back into entities,
 * through the mapper from PmMapperUtils. Every Create overload, whether for one project, a
 * sequence or a page, ends in the three-argument single-project Create. An omitted verifyStatus
 * becomes false and an omitted actor becomes null. A page keeps its total, current page and page
 * size while its content is mapped item by item. Converting request models is a plain mapping with
 * no status or permission step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Business.Shared.ModelFactories;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business;
public class ProjectModelFactory : PmBaseModelFactory, IProjectModelFactory
{
    /// <summary>
    /// Used only when an actor is supplied, to set permission data on each mapped model.
    /// </summary>
    private readonly IPermissionValidator _permissionValidator;
    public ProjectModelFactory(IPermissionValidator permissionValidator)
    {
        _permissionValidator = permissionValidator;
    }

    public async Task<ProjectViewModel> Create(PmProject project)
    {
        return await Create(project, actor: null);
    }
    public async Task<ProjectViewModel> Create(PmProject project, RequestUser actor)
    {
        return await Create(project, false, actor);
    }

    public async Task<ProjectViewModel> Create(PmProject project, bool verifyStatus, RequestUser actor)
    {

        var projectViewModel = PmMapperUtils.PmTaskMapper().Map<PmProject, ProjectViewModel>(project);
        if (verifyStatus)
        {
            // Runs after mapping, so both the entity and the finished model are available to it.
            VerifyStatusByDate(project, projectViewModel);
        }
        if (actor != null)
        {
            // With no actor, the permission fields stay as the mapper set them.
            _permissionValidator.SetModelPermission(projectViewModel, actor);
        }
        // Task.FromResult wraps a result that was computed synchronously.
        return await Task.FromResult(projectViewModel);
    }
    public async Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects)
    {
        return await Create(projects, actor: null);
    }

    public async Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects, bool verifyStatus)
    {
        return await Create(projects, verifyStatus, actor: null);
    }

    public async Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects, RequestUser actor)
    {
        return await Create(projects, false, actor);
    }

    public async Task<IEnumerable<ProjectViewModel>> Create(IEnumerable<PmProject> projects, bool verifyStatus, RequestUser actor)
    {
        // ToList stores the mapped results in a list, so enumerating the returned sequence again
        // does not rerun the mapping.
        return (await projects.SelectAsync(async x => await Create(x, verifyStatus, actor))).ToList();
    }

    public async Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage)
    {
        return await Create(projectPage, actor: null);
    }

    public async Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage, bool verifyStatus)
    {
        return await Create(projectPage, verifyStatus, actor: null);
    }

    public async Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage, RequestUser actor)
    {
        return await Create(projectPage, false, actor);
    }

    public async Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> projectPage, bool verifyStatus, RequestUser actor)
    {

        // Page metadata is copied from the source page, so a page holding 3 of 40 projects still
        // reports 40 total records.
        var res = new Pagination<ProjectViewModel>(projectPage.TotalRecords, projectPage.CurrentPage, projectPage.PageSize);
        IEnumerable<ProjectViewModel> projectViewModels = await projectPage.Content.SelectAsync(async x => await Create(x, verifyStatus, actor));
        res.Content = projectViewModels.ToList();
        return res;
    }

    public async Task<PmProject> ConvertToPmProject(ProjectRequestModel model)
    {
        return await Task.FromResult(PmMapperUtils.PmTaskMapper().Map<ProjectRequestModel, PmProject>(model));
    }

    public async Task<IEnumerable<PmProject>> ConvertToPmProject(IEnumerable<ProjectRequestModel> models)
    {
        // Unlike the Create overloads for sequences, this returns the SelectAsync result directly
        // without calling ToList.
        return await models.SelectAsync(async x => await ConvertToPmProject(x));
    }

}
