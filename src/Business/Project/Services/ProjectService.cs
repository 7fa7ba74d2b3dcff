/*
 * Coordinates project reads, saves, cloning and deletes for an application, sitting between
 * callers, the project and template repositories, and the task service. Reads go to the repository
 * and the results become view models through the model factory. Saves check code uniqueness and
 * fill in application, finish date, owner and permission data, then go through
 * SaveAsyncWithInterceptor, which snapshots the stored projects, saves, and queues before-save and
 * after-save interceptors as Hangfire background jobs. When a project gains a template, the
 * template's people, dates and attributes are merged in, and its tasks are copied into the project
 * with fresh Ids and shifted dates. Single deletes refuse projects that still have children, and
 * every delete queues after-delete interceptors for the removed projects.
 */
using AutoMapper;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public class ProjectService : PmBaseService, IProjectService
    {
        protected readonly IProjectRepository _projectRepository;
        protected readonly ITaskService _taskService;
        protected readonly IProjectTemplateRepository _projectTemplateRepository;
        protected readonly IProjectModelFactory _projectModelFactory;
        /// <summary>
        /// Injected interceptor sets; every save or delete path below walks each set in ascending
        /// Order and enqueues one background job per interceptor and project.
        /// </summary>
        protected readonly IEnumerable<IProjectBeforeSaveInterceptor> _projectBeforeSaveInterceptors;
        protected readonly IEnumerable<IProjectAfterSavedInterceptor> _projectAfterSavedInterceptors;
        protected readonly IEnumerable<IProjectAfterDeleteInterceptor> _projectAfterDeleteInterceptors;

        public ProjectService(
            IProjectRepository projectRepository,
            ITaskService taskService,
            IProjectTemplateRepository projectTemplateRepository,
            IProjectModelFactory projectModelFactory,
            IEnumerable<IProjectBeforeSaveInterceptor> projectBeforeSaveInterceptors,
            IEnumerable<IProjectAfterSavedInterceptor> projectAfterSavedInterceptors,
            IEnumerable<IProjectAfterDeleteInterceptor> projectAfterDeleteInterceptors,
            IPermissionValidator permissionValidator,
            ILogger<ProjectService> logger) : base(permissionValidator, logger)
        {
            _projectRepository = projectRepository;
            _taskService = taskService;
            _projectTemplateRepository = projectTemplateRepository;
            _projectBeforeSaveInterceptors = projectBeforeSaveInterceptors;
            _projectAfterSavedInterceptors = projectAfterSavedInterceptors;
            _projectAfterDeleteInterceptors = projectAfterDeleteInterceptors;
            _projectModelFactory = projectModelFactory;
        }

        #region Gets
        /// <summary>
        /// Fills paging defaults when the caller left them null, so an empty query returns the
        /// first page of 20. The query then passes through the permission validator with the actor
        /// before it reaches the repository.
        /// </summary>
        public virtual async Task<Pagination<ProjectViewModel>> GetAllAsync(Guid applicationId, ProjectQueryModel q, RequestUser actor)
        {
            q.PageSize ??= 20;
            q.CurrentPage ??= 1;
            q = _permissionValidator.BuildQueryModel<ProjectQueryModel>(q, actor);
            var res = await _projectRepository.GetAllAsync(applicationId, q);
            return await _projectModelFactory.Create(res, true, actor);
        }

        /// <summary>
        /// Returns null rather than throwing when no project matches. SaveAsync relies on that null
        /// to tell a new project from an existing one.
        /// </summary>
        public virtual async Task<ProjectViewModel> FindAsync(Guid applicationId, Guid projectId, RequestUser actor)
        {
            var res = await _projectRepository.FindAsync(applicationId, projectId);
            if (res == null)
            {
                return null;
            }
            return await _projectModelFactory.Create(res, true, actor);
        }

        public virtual async Task<ProjectViewModel> FindAsyncByObjectId(Guid applicationId, Guid objectId, RequestUser actor)
        {
            var res = await _projectRepository.FindAsyncByObjectId(applicationId, objectId);
            return await _projectModelFactory.Create(res, actor);
        }

        /// <summary>
        /// Also returns null when nothing matches, which lets the save and delete paths use it as
        /// an existence check on the code.
        /// </summary>
        public virtual async Task<ProjectViewModel> FindByCodeAsync(Guid applicationId, string code, RequestUser actor)
        {
            var res = await _projectRepository.FindByCodeAsync(applicationId, code);
            if (res == null)
            {
                return null;
            }
            return await _projectModelFactory.Create(res, true, actor);
        }
        #endregion

        #region Save        
        public virtual async Task<IEnumerable<PmProject>> SaveAsyncWithInterceptor(Guid applicationId, IEnumerable<PmProject> projects, RequestUser actor)
        {
            return await SaveAsyncWithInterceptor(applicationId, projects, true, actor);
        }

        /// <summary>
        /// Snapshot, save, notify pipeline shared by every write path in this class, including
        /// CloneAsync. The interceptor calls and their arguments are queued with Hangfire, so they
        /// run after this method returns, not inline. That includes the before-save interceptors,
        /// which therefore run after the save has already happened.
        /// </summary>
        public virtual async Task<IEnumerable<PmProject>> SaveAsyncWithInterceptor(Guid applicationId, IEnumerable<PmProject> projects, bool reorder, RequestUser actor)
        {
            // Loads and clones the stored versions before saving, so the interceptors receive the
            // pre-save state even after the repository writes the new values.
            var oldProjects = (await _projectRepository.ListByIdsAsync(applicationId, projects.Select(x => x.Id))).Clone();

            foreach (var interceptor in _projectBeforeSaveInterceptors.OrderBy(x => x.Order))
            {
                // New projects with an empty Id, and any Id that had no stored version, get no
                // interceptor job. Only updates to existing projects are reported.
                foreach (var project in projects.Where(x => x.Id != Guid.Empty))
                {
                    // Each job gets its own clone of the old project, so two interceptors never
                    // share one old-state instance.
                    var oldProjectClone = oldProjects.FirstOrDefault(x => x.Id == project.Id)?.Clone();
                    if (oldProjectClone != null)
                    {
                        BackgroundJob.Enqueue(() => interceptor.Intercept(oldProjectClone, project));
                    }
                }
            }

            var res = await _projectRepository.SaveAsync(applicationId, projects, reorder, actor.UserId);

            foreach (var interceptor in _projectAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                // Walks the saved results rather than the input, so interceptors see whatever the
                // repository returned after the save.
                foreach (var project in res.Where(x => x.Id != Guid.Empty))
                {
                    var oldProjectClone = oldProjects.FirstOrDefault(x => x.Id == project.Id)?.Clone();
                    if (oldProjectClone != null)
                    {
                        BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, oldProjectClone, project, actor));
                    }
                }
            }

            return res;
        }

        #region Save project
        public virtual async Task<ProjectViewModel> SaveAsync(Guid applicationId, PmProject project, RequestUser actor)
        {
            return await SaveAsync(applicationId, project, true, actor);
        }

        /// <summary>
        /// Saves one project. When the project is new or its template has changed, the template is
        /// merged in and its tasks are generated after the save.
        /// </summary>
        public virtual async Task<ProjectViewModel> SaveAsync(Guid applicationId, PmProject project, bool reorder, RequestUser actor)
        {
            // Code uniqueness check: a stored project with the same code but a different Id raises
            // ExistException. A stored project with the same code and the same Id is the project
            // being updated, so it passes.
            var exist = await FindByCodeAsync(applicationId, project.Code, actor);
            if (exist != null && exist.Id != project.Id)
            {
                throw new ExistException(IProjectService.ProjectCodeExist);
            }
            // Reuses exist for the stored version looked up by Id; it stays null for a new
            // project, and the template condition below depends on that.
            exist = await FindAsync(applicationId, project.Id, actor);
            var now = DateTime.Now;
            project.ApplicationId = applicationId;
            // Completing a project stamps the current time as FinishDate only if the caller
            // supplied none, so an explicit finish date is kept.
            if (project.StatusObj == PmStatusEnums.Completed)
            {
                if (project.FinishDate is null)
                {
                    project.FinishDate = now;
                }
            }

            SetOwnerIfNeeded(project, actor);
            SetPermission(project, actor);
            // Ancestors are loaded only for child projects; top-level projects skip SetAcl.
            if (project.ParentId != null)
            {
                IEnumerable<PmProject> ancestors = await _projectRepository.GetAncestors(applicationId, project.ParentId.Value);
                SetAcl(project, ancestors);
            }

            PmProject res;
            // True when a non-empty template is set and either nothing is stored yet or the stored
            // template differs. If exist is null with an empty template, the first operand of the
            // second clause is false, so exist.ProjectTemplateId is never read on a null exist.
            if ((exist is null && !(project.ProjectTemplateId is null || project.ProjectTemplateId.Value == Guid.Empty)) ||
                ((!(project.ProjectTemplateId is null || project.ProjectTemplateId.Value == Guid.Empty)) && exist.ProjectTemplateId != project.ProjectTemplateId))
            {
                // Works on a copy of the template, so the task Ids and dates rewritten later by
                // GenerateTaskProjectByTemplateAsync change the copy, not the loaded template.
                var projectTemp = (await _projectTemplateRepository.FindAsync(applicationId, project.ProjectTemplateId.Value))?.Clone();
                if (projectTemp != null)
                {
                    // Role lists merge rather than replace. The template's entries come first and
                    // then the project's, with duplicates dropped by Union. For example, template
                    // viewers A and B with project viewers B and C give A, B, C. An empty template
                    // list leaves the project's list untouched, and an empty project list takes
                    // the template's list as is. The same rule repeats for assignee, coordinator,
                    // management, supervisor and owner.
                    if (projectTemp.ViewerObj != null && projectTemp.ViewerObj.Count > 0)
                    {
                        var view = projectTemp.ViewerObj;
                        if (project.ViewerObj != null && project.ViewerObj.Count > 0)
                        {
                            view = projectTemp.ViewerObj.Union(project.ViewerObj).ToList();
                        }
                        project.ViewerObj = view;
                    }

                    if (projectTemp.AssigneeObj != null && projectTemp.AssigneeObj.Count > 0)
                    {
                        var assignee = projectTemp.AssigneeObj;
                        if (project.AssigneeObj != null && project.AssigneeObj.Count > 0)
                        {
                            assignee = projectTemp.AssigneeObj.Union(project.AssigneeObj).ToList();
                        }
                        project.AssigneeObj = assignee;
                    }

                    if (projectTemp.CoordinatorObj != null && projectTemp.CoordinatorObj.Count > 0)
                    {
                        var coordinator = projectTemp.CoordinatorObj;
                        if (project.CoordinatorObj != null && project.CoordinatorObj.Count > 0)
                        {
                            coordinator = projectTemp.CoordinatorObj.Union(project.CoordinatorObj).ToList();
                        }
                        project.CoordinatorObj = coordinator;
                    }

                    if (projectTemp.ManagementObj != null && projectTemp.ManagementObj.Count > 0)
                    {
                        var management = projectTemp.ManagementObj;
                        if (project.ManagementObj != null && project.ManagementObj.Count > 0)
                        {
                            management = projectTemp.ManagementObj.Union(project.ManagementObj).ToList();
                        }
                        project.ManagementObj = management;
                    }

                    if (projectTemp.SupervisorObj != null && projectTemp.SupervisorObj.Count > 0)
                    {
                        var supervisor = projectTemp.SupervisorObj;
                        if (project.SupervisorObj != null && project.SupervisorObj.Count > 0)
                        {
                            supervisor = projectTemp.SupervisorObj.Union(project.SupervisorObj).ToList();
                        }
                        project.SupervisorObj = supervisor;
                    }

                    if (projectTemp.OwnerObj != null && projectTemp.OwnerObj.Count > 0)
                    {
                        var owner = projectTemp.OwnerObj;
                        if (project.OwnerObj != null && project.OwnerObj.Count > 0)
                        {
                            owner = projectTemp.OwnerObj.Union(project.OwnerObj).ToList();
                        }
                        project.OwnerObj = owner;
                    }

                    // Derives ToDate only when the caller left it empty. A FromDate plus a
                    // template EstimateTime of 5 gives a ToDate five days later, and the
                    // template's estimate is copied with it.
                    if (project.FromDate != null && projectTemp.EstimateTime != null && project.ToDate == null)
                    {
                        project.ToDate = project.FromDate == null ? null : project.FromDate.Value.AddDays((double)projectTemp.EstimateTime);
                        project.EstimateTime = projectTemp.EstimateTime;
                    }

                    // Same rule for FinishDate from the template's ActualTime, applied only when
                    // FinishDate is still empty, including after the Completed stamp above.
                    if (project.FromDate != null && projectTemp.ActualTime != null && project.FinishDate == null)
                    {
                        project.FinishDate = project.FromDate == null ? null : project.FromDate.Value.AddDays((double)projectTemp.ActualTime);
                        project.ActualTime = projectTemp.ActualTime;
                    }

                    // Unlike the role lists, these fields are overwritten. The template's priority
                    // and status win when they are defined enum members. Labels, metadata contents
                    // and content type win when non-empty. Weight, Rank and Order win when not
                    // null. Otherwise the project's own value stays.
                    project.PriorityObj = Enum.IsDefined(projectTemp.PriorityObj) ? projectTemp.PriorityObj : project.PriorityObj;

                    project.LabelsObjs = projectTemp.LabelsObjs != null && projectTemp.LabelsObjs.Count > 0 ? 
                    projectTemp.LabelsObjs : project.LabelsObjs;

                    project.Weight = projectTemp.Weight != null ? projectTemp.Weight : project.Weight;
                    project.Rank = projectTemp.Rank != null ? projectTemp.Rank : project.Rank;
                    project.StatusObj = Enum.IsDefined(projectTemp.StatusObj) ? projectTemp.StatusObj : project.StatusObj;
                    project.MetadataContentObjs = (projectTemp.MetadataContentObjs != null && projectTemp.MetadataContentObjs.Count > 0) ?
                    projectTemp.MetadataContentObjs : project.MetadataContentObjs;

                    project.MetaContentType = (projectTemp.MetaContentType != null && !string.IsNullOrWhiteSpace(projectTemp.MetaContentType)) ?
                    projectTemp.MetaContentType : project.MetaContentType;

                    project.Order = (projectTemp.Order != null ? projectTemp.Order : project.Order);
                }
                // The project is saved before tasks are generated, so the tasks are attached to
                // the saved project's Id through res.
                var result = await SaveAsyncWithInterceptor(applicationId, new[] { project }, reorder, actor);
                res = result.FirstOrDefault();
                // A template Id that resolves to no template still saves the project, but skips
                // task generation.
                if (projectTemp != null)
                {
                    await GenerateTaskProjectByTemplateAsync(applicationId, res, projectTemp, actor);
                }
            }
            else
            {
                var result = await SaveAsyncWithInterceptor(applicationId, new[] { project }, reorder, actor);
                res = result.FirstOrDefault();
            }


            // Both branches end here, so callers always receive the model-factory view of the
            // saved entity.
            return await _projectModelFactory.Create(res, true, actor);
        }

        public virtual async Task<IEnumerable<ProjectViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, RequestUser actor)
        {
            return await SaveAsync(applicationId, projects, true, actor);
        }

        /// <summary>
        /// Batch save. Each project gets the same code check and field preparation as the single
        /// save, but templates are not merged into project fields. Projects needing template tasks
        /// are collected and handled after one batch save.
        /// </summary>
        public virtual async Task<IEnumerable<ProjectViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, bool reorder, RequestUser actor)
        {
            var templateProjects = new List<PmProject>();
            foreach (var project in projects)
            {
                var exist = await FindByCodeAsync(applicationId, project.Code, actor);
                if (exist != null && exist.Id != project.Id)
                {
                    throw new ExistException(IProjectService.ProjectCodeExist);
                }
                project.ApplicationId = applicationId;
                if (project.StatusObj == PmStatusEnums.Completed)
                {
                    if (project.FinishDate is null)
                    {
                        project.FinishDate = DateTime.Now;
                    }
                }
                SetOwnerIfNeeded(project, actor);
                SetPermission(project, actor);
                if (project.ParentId != null)
                {
                    IEnumerable<PmProject> ancestors = await _projectRepository.GetAncestors(applicationId, project.ParentId.Value);
                    SetAcl(project, ancestors);
                }
                if (project.ProjectTemplateId != null)
                {
                    // A project counts as needing template tasks when its template is non-empty
                    // and differs from the stored one. A project not yet stored yields null, which
                    // differs from any set template, so new projects qualify too.
                    if (project.ProjectTemplateId != Guid.Empty && (await _projectRepository.FindAsync(applicationId, project.Id))?.ProjectTemplateId != project.ProjectTemplateId)
                    {
                        templateProjects.Add(project);
                    }
                }
            }
            // The whole batch goes through one interceptor pipeline call, so the old-project
            // snapshot covers every project at once.
            var res = await SaveAsyncWithInterceptor(applicationId, projects, reorder, actor);
            foreach (var project in templateProjects)
            {
                // Goes through the Guid overload, which reloads template and project and deletes
                // the project's existing tasks before generating new ones.
                await GenerateTaskProjectByTemplateAsync(applicationId, project.ProjectTemplateId.Value, project.Id, actor);
            }

            return await _projectModelFactory.Create(res, true, actor);
        }

        #endregion
        #endregion

        #region Clone
        /// <summary>
        /// Copies a project and all its tasks under a new Id and code, both reset to EditingStatus.
        /// The copy is written straight through SaveAsyncWithInterceptor, not through SaveAsync's
        /// preparation steps.
        /// </summary>
        public virtual async Task<PmProject> CloneAsync(Guid applicationId, Guid projectId, string newProjectCode, RequestUser actor)
        {
            PmProject projectSource = await _projectRepository.FindAsync(applicationId, projectId);
            if (projectSource == null)
            {
                // A missing source project raises NotFoundException before any task is read.
                throw new NotFoundException("CannotFindProject");
            }
            IEnumerable<PmTask> tasks = await _taskService.ListByProjectAsync(applicationId, projectId);

            Guid newProjectId = Guid.NewGuid();
            PmProject newProject = projectSource.Clone();
            newProject.Id = newProjectId;
            newProject.Code = newProjectCode;
            newProject.StatusObj = PmStatusEnums.EditingStatus;
            IEnumerable<PmTask> newTasks = tasks.Clone();
            foreach (var newTask in newTasks)
            {
                var newTaskId = Guid.NewGuid();
                // Children are re-pointed to the new Id before the parent's own Id is overwritten,
                // because they are matched on the parent's current Id. If task T1 has child T2,
                // T2.ParentId becomes T1's new Id at the step that renames T1, whichever of the
                // two is visited first.
                foreach (var child in newTasks.Where(x => x.ParentId == newTask.Id))
                {
                    child.ParentId = newTaskId;
                }
                newTask.Id = newTaskId;
                // Task codes are cleared, so the copies carry no code from the source tasks.
                newTask.Code = string.Empty;
                newTask.ProjectId = newProjectId;
                newTask.StatusObj = PmStatusEnums.EditingStatus;
            }
            // The project is saved before its tasks, so the tasks' ProjectId points at a stored
            // project. The returned value is the saved entity, not a view model.
            var results = await SaveAsyncWithInterceptor(applicationId, new[] { newProject }, actor);
            await _taskService.SaveAsync(applicationId, newTasks, actor);
            return results.FirstOrDefault();
        }
        #endregion

        #region Delete        
        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, RequestUser actor)
        {
            return await DeleteAsync(applicationId, projectId, true, actor);
        }

        /// <summary>
        /// Refuses to delete a project that still has descendants, then deletes it and queues the
        /// after-delete interceptors with the removed project.
        /// </summary>
        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, bool reorder, RequestUser actor)
        {
            IEnumerable<PmProject> projects = await _projectRepository.GetDescendants(applicationId, projectId);
            // The descendant list may include the project itself, so only an entry with a
            // different Id counts as a child. A list holding just the project passes.
            if (projects != null && projects.Count() > 0 && projects.Any(x => x.Id != projectId))
            {
                throw new InvalidOperationException(IProjectService.ProjectContainsChildren);
            }

            var project = await _projectRepository.DeleteAsync(applicationId, projectId, reorder, actor.UserId);
            foreach (var interceptor in _projectAfterDeleteInterceptors.OrderBy(x => x.Order))
            {
                BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, project, actor));
            }

            return project;

        }
        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, RequestUser actor)
        {
            return await DeleteAsync(applicationId, projectCode, true, actor);
        }

        /// <summary>
        /// Code-based variant of the delete above. The Id for the descendant lookup comes from
        /// FindByCodeAsync, and children are detected by a code different from the one being
        /// deleted.
        /// </summary>
        public virtual async Task<PmProject> DeleteAsync(Guid applicationId, string projectCode, bool reorder, RequestUser actor)
        {
            ProjectViewModel project = await FindByCodeAsync(applicationId, projectCode, actor);
            IEnumerable<PmProject> projects = await _projectRepository.GetDescendants(applicationId, project?.Id);
            if (projects != null && projects.Count() > 0 && projects.Any(x => x.Code != projectCode))
            {
                throw new InvalidOperationException(IProjectService.ProjectContainsChildren);
            }

            var proj = await _projectRepository.DeleteAsync(applicationId, projectCode, reorder, actor.UserId);

            foreach (var interceptor in _projectAfterDeleteInterceptors.OrderBy(x => x.Order))
            {
                BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, proj, actor));
            }

            return proj;
        }

        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor)
        {
            return await DeleteManyAsync(applicationId, deleteIds, true, actor);
        }

        /// <summary>
        /// Bulk delete by Id performs no child check. Interceptors are queued for each returned
        /// project with a non-empty Id, once per interceptor.
        /// </summary>
        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder, RequestUser actor)
        {
            var deleteProjects = await _projectRepository.DeleteManyAsync(applicationId, deleteIds, reorder, actor.UserId);

            foreach (var interceptor in _projectAfterDeleteInterceptors.OrderBy(x => x.Order))
            {
                foreach (var project in deleteProjects.Where(x => x.Id != Guid.Empty))
                {
                    BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, project, actor));
                }
            }

            return deleteProjects;
        }

        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, RequestUser actor)
        {
            return await DeleteManyAsync(applicationId, projectCodes, true, actor);
        }

        /// <summary>
        /// Bulk delete by code; like the Id version it skips the child check and queues one job per
        /// interceptor and deleted project.
        /// </summary>
        public virtual async Task<List<PmProject>> DeleteManyAsync(Guid applicationId, string[] projectCodes, bool reorder, RequestUser actor)
        {
            var deleteProjects = await _projectRepository.DeleteManyAsync(applicationId, projectCodes, reorder, actor.UserId);

            foreach (var interceptor in _projectAfterDeleteInterceptors.OrderBy(x => x.Order))
            {
                foreach (var project in deleteProjects.Where(x => x.Id != Guid.Empty))
                {
                    BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, project, actor));
                }
            }

            return deleteProjects;
        }

        #endregion

        #region Tasks from a template

        /// <summary>
        /// Copies the template's tasks into the project, mutating projectTemp.TasksObj in place, so
        /// callers pass a clone. Returns null when the template has no tasks, and throws
        /// NotFoundException when the template itself is null.
        /// </summary>
        public virtual async Task<IEnumerable<TaskViewModel>> GenerateTaskProjectByTemplateAsync(Guid applicationId, PmProject project, ProjectTemplate projectTemp, RequestUser actor)
        {
            if (projectTemp == null)
            {
                throw new NotFoundException("CannotFindProjectTemplate");
            }
            IEnumerable<TaskViewModel> taskSaveResults = null;
            if (projectTemp.TasksObj != null && projectTemp.TasksObj.Any())
            {
                var projectFromDate = project.FromDate;
                // The date shift is project FromDate minus template FromDate. Without a template
                // FromDate the project's own date is used, making the shift zero.
                var tempFromDate = projectTemp.FromDate ?? projectFromDate;
                projectTemp.TasksObj.ForEach(task =>
                {
                    var idNew = Guid.NewGuid();
                    // Re-parents child tasks to the new Id before this task's Id changes, using
                    // the same scheme as CloneAsync.
                    foreach (var item in projectTemp.TasksObj.Where(w => w.ParentId == task.Id))
                    {
                        item.ParentId = idNew;
                    }
                    task.Id = idNew;
                    task.Code = String.Empty;
                    task.ProjectId = project.Id;
                    // Dates are rewritten only when the project has a FromDate; otherwise tasks
                    // keep the template's dates.
                    if (projectFromDate.HasValue)
                    {
                        if (task.FromDate == null)
                        {
                            task.FromDate = projectFromDate;
                        }
                        if (tempFromDate.HasValue)
                        {
                            // A task set on day 3 of a template starting on day 1 lands on day 12
                            // when the project starts on day 10, keeping its two-day offset from
                            // the start.
                            task.FromDate = task.FromDate + (projectFromDate - tempFromDate);
                        }
                        else
                        {
                            task.FromDate = project.FromDate;
                        }

                        // ToDate and FinishDate are recomputed from the shifted FromDate as
                        // EstimateTime and ActualTime days, so the task keeps its duration after
                        // the shift.
                        if (task.EstimateTime.HasValue)
                        {
                            task.ToDate = task.FromDate == null ? null : task.FromDate.Value.AddDays((double)task.EstimateTime);
                        }
                        if (task.ActualTime.HasValue)
                        {
                            task.FinishDate = task.FromDate == null ? null : task.FromDate.Value.AddDays((double)task.ActualTime);
                        }
                    }
                });
                // A clone of the rewritten tasks is handed to the task service for saving.
                taskSaveResults = await _taskService.SaveAsync(applicationId, projectTemp.TasksObj.Clone(), actor);
            }

            return taskSaveResults;
        }

        /// <summary>
        /// Regenerates tasks from scratch: loads the template and project, throwing
        /// NotFoundException if either is missing, deletes every existing task of the project, then
        /// generates the template's tasks.
        /// </summary>
        public virtual async Task<IEnumerable<TaskViewModel>> GenerateTaskProjectByTemplateAsync(Guid applicationId, Guid tempId, Guid projectId, RequestUser actor)
        {

            var template = await _projectTemplateRepository.FindAsync(applicationId, tempId);
            // The template is cloned here, so the in-place rewrite of task Ids and dates in the
            // overload above touches only the copy.
            var temp = template.Clone();
            if (temp == null)
            {
                throw new NotFoundException("CannotFindProjectTemplate");
            }
            var project = await _projectRepository.FindAsync(applicationId, projectId);
            if (project is null)
            {
                throw new NotFoundException("CannotFindProject");
            }

            var tasks = await _taskService.ListByProjectAsync(applicationId, projectId);
            IEnumerable<Guid> tasksId = tasks.Select(s => s.Id);
            // Deletes all current tasks before generation, so calling this again replaces the
            // project's tasks rather than adding a second set.
            await _taskService.DeleteManyAsync(applicationId, tasksId.ToArray(), actor);

            return await GenerateTaskProjectByTemplateAsync(applicationId, project, temp, actor);
        }

        #endregion
    }
}
