/*
 * Manages project templates. Plain lookups, saves and deletes pass straight to the template
 * repository, while export and import copy task trees between live tasks and a template's TasksObj
 * list. Export gathers a task, its children, or both from the task repository. Import resolves a
 * template by id or code, and a parent that may be a task or a project. Both directions re-key the
 * list: each task gets a fresh Guid, children are repointed to their parent's new Guid, and the
 * original task's files are linked to the copy in one batch before the result is saved.
 */
using AutoMapper;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.FileManagementService.Client;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ProjectManagement.Business
{
    public class ProjectTemplateService : IProjectTemplateService
    {
        private readonly IProjectTemplateRepository _projectTemplateRepository;
        private readonly ITaskService _taskService;
        private readonly ITaskRepository _taskRepository;
        private readonly IProjectRepository _projectRepository;
        private readonly IFileManagementClient _fileManagementClient;

        public ProjectTemplateService(
            IProjectTemplateRepository projectTemplateRepository,
            ITaskService taskService,
            IProjectRepository projectRepository,
            ITaskRepository taskRepository,
            IFileManagementClient fileManagementClient)
        {
            _projectTemplateRepository = projectTemplateRepository;
            _taskService = taskService;
            _taskRepository = taskRepository;
            _fileManagementClient = fileManagementClient;
            _projectRepository = projectRepository;
        }

        public virtual async Task<Pagination<ProjectTemplate>> GetAllAsync(Guid applicationId, TemplateQueryModel queryModel)
        {
            return await _projectTemplateRepository.GetAllAsync(applicationId, queryModel);
        }

        public virtual async Task<ProjectTemplate> FindAsync(Guid applicationId, Guid templateId)
        {
            return await _projectTemplateRepository.FindAsync(applicationId, templateId);
        }
        public virtual async Task<ProjectTemplate> FindAsync(Guid applicationId, string templateCode)
        {
            return await _projectTemplateRepository.FindAsync(applicationId, templateCode);
        }
        /// <summary>
        /// Saves, then reads the template back by the saved Id, so callers get what FindAsync
        /// returns rather than the object returned by SaveAsync.
        /// </summary>
        public virtual async Task<ProjectTemplate> SaveAsync(Guid applicationId, ProjectTemplate template, RequestUser actor)
        {
            var savedTemplate = await _projectTemplateRepository.SaveAsync(applicationId, template, actor.UserId);

            return await FindAsync(applicationId, savedTemplate.Id);
        }
        /// <summary>
        /// Copies a template under a new Guid, taking Code and ParentId from the request model, and
        /// throws NotFoundException when templateId matches nothing in the application. Tasks
        /// inside the copy are not re-keyed here; they are saved as Clone returns them.
        /// </summary>
        public virtual async Task<ProjectTemplate> CloneAsync(Guid applicationId, Guid templateId, TaskTemplateRequestModel model, RequestUser actor)
        {
            var template = await _projectTemplateRepository.FindAsync(applicationId, templateId);
            if (template == null)
            {
                throw new NotFoundException("CannotFindProjectTemplate");
            }
            var newTemplate = template.Clone();

            newTemplate.Code = model.Code;
            newTemplate.ParentId = model.ParentId;
            newTemplate.Id = Guid.NewGuid();

            return await _projectTemplateRepository.SaveAsync(applicationId, newTemplate, actor.UserId);
        }

        public virtual async Task<ProjectTemplate> DeleteAsync(Guid applicationId, Guid templateId)
        {
            return await _projectTemplateRepository.DeleteAsync(applicationId, templateId);
        }

        public virtual async Task<List<ProjectTemplate>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            return await _projectTemplateRepository.DeleteManyAsync(applicationId, deleteIds);
        }

        /// <summary>
        /// The task becomes a root because GetParentTaskTemplate clears its ParentId. Its children,
        /// as listed by ListByParentTaskAsync, keep pointing at taskId until ConvertTaskToTemplate
        /// repoints them to the task's new Id. Throws NotFoundException when taskId is unknown.
        /// </summary>
        public virtual async Task<ProjectTemplate> ExportTemplate(Guid applicationId, Guid taskId, ProjectTemplate template, RequestUser actor)
        {
            var tempTasks = new List<PmTask>();

            var parentTask = await GetParentTaskTemplate(applicationId, taskId);
            tempTasks.Add(parentTask);
            var childrenTasks = await _taskRepository.ListByParentTaskAsync(applicationId, taskId);

            if (childrenTasks != null && childrenTasks.Any())
            {
                tempTasks.AddRange(childrenTasks);
            }

            // Must run after the list is complete, because a child is repointed only if it sits in
            // the same list as its parent when the parent is re-keyed.
            await ConvertTaskToTemplate(applicationId, tempTasks);

            template.TasksObj = tempTasks;
            return await _projectTemplateRepository.SaveAsync(applicationId, template, actor.UserId);
        }

        /// <summary>
        /// Same as ExportTemplate, but it stores only the single task, as a root with no children.
        /// </summary>
        public virtual async Task<ProjectTemplate> ExportTaskTemplate(Guid applicationId, Guid taskId, ProjectTemplate template, RequestUser actor)
        {
            var tempTasks = new List<PmTask>();

            var parentTask = await GetParentTaskTemplate(applicationId, taskId);
            tempTasks.Add(parentTask);

            await ConvertTaskToTemplate(applicationId, tempTasks);

            template.TasksObj = tempTasks;
            return await _projectTemplateRepository.SaveAsync(applicationId, template, actor.UserId);
        }

        /// <summary>
        /// Stores a task's children without the task itself; clearing ParentId makes each child a
        /// root in the template. With no children, the template is saved with an empty task list
        /// and an empty relation batch is still sent.
        /// </summary>
        public virtual async Task<ProjectTemplate> ExportChilrenToTemplate(Guid applicationId, Guid parentTaskId, ProjectTemplate template, RequestUser actor)
        {
            var tempTasks = new List<PmTask>();

            var childrenTasks = await _taskRepository.ListByParentTaskAsync(applicationId, parentTaskId);

            if (childrenTasks != null && childrenTasks.Any())
            {
                foreach (var item in childrenTasks)
                {
                    item.ParentId = null;
                }

                tempTasks.AddRange(childrenTasks);
            }

            await ConvertTaskToTemplate(applicationId, tempTasks);

            template.TasksObj = tempTasks;
            return await _projectTemplateRepository.SaveAsync(applicationId, template, actor.UserId);
        }


        /// <summary>
        /// Copies a template's tasks under parentId, which is looked up as a task first and then as
        /// a project. TemplateId wins over TemplateCode when both are set. A missing template or
        /// parent throws NotFoundException, and a template without tasks returns null before any
        /// lookup of the parent.
        /// </summary>
        public virtual async Task<IEnumerable<TaskViewModel>> ImportFromTemplate(Guid applicationId, Guid parentId, ImportTaskRequestModel model, RequestUser actor)
        {
            ProjectTemplate projectTemp = null;
            if (model.TemplateId.HasValue)
            {
                projectTemp = await _projectTemplateRepository.FindAsync(applicationId, model.TemplateId.Value);
            }
            else if (!string.IsNullOrWhiteSpace(model.TemplateCode))
            {
                projectTemp = await _projectTemplateRepository.FindAsync(applicationId, model.TemplateCode);
            }

            if (projectTemp == null)
            {
                throw new NotFoundException("CannotFindProjectTemplate");
            }

            if (projectTemp.TasksObj == null || !projectTemp.TasksObj.Any())
            {
                return null;
            }

            var parentTask = await _taskRepository.FindAsync(applicationId, parentId);
            if (parentTask == null)
            {
                var project = await _projectRepository.FindAsync(applicationId, parentId);
                if (project != null)
                {
                    // A project parent becomes a placeholder with an empty Id. ProcessNewTasks
                    // reads that as "leave root tasks without a parent", while still giving every
                    // task the project's Id.
                    parentTask = new PmTask
                    {
                        Id = Guid.Empty,
                        ProjectId = project.Id
                    };
                }
            }

            if (parentTask == null)
            {
                throw new NotFoundException("TaskNotFound");
            }

            // Re-keys TasksObj in place, so the task service saves these same objects.
            await ProcessNewTasks(applicationId, parentTask, projectTemp.TasksObj);

            return await _taskService.SaveAsync(applicationId, projectTemp.TasksObj, actor);
        }

        /// <summary>
        /// Example: template root A (ParentId null) with child B (ParentId A), imported under task
        /// P. A gets ParentId P and a new Id A2, B's ParentId becomes A2, and then B gets its own
        /// new Id.
        /// </summary>
        private async Task ProcessNewTasks(Guid applicationId, PmTask parentTask, List<PmTask> tasks)
        {
            var fileObjectsRelations = new List<FileManagementService.Models.FileObjectsRelation>();

            foreach (var task in tasks)
            {
                var newId = Guid.NewGuid();
                var originalId = task.Id;

                if (task.ParentId == null)
                {
                    if (!parentTask.Id.Equals(Guid.Empty))
                    {
                        task.ParentId = parentTask.Id;
                    }

                }

                // Matching uses the old Id before it is overwritten below. A child earlier in the
                // list has already had its own Id changed but still carries the old ParentId, so
                // the order of the list does not matter.
                var children = tasks.Where(w => w.ParentId == task.Id);
                foreach (var child in children)
                {
                    child.ParentId = newId;
                }
                // Cleared so the imported tasks do not carry the template's codes.
                task.Code = string.Empty;
                task.Id = newId;
                task.ApplicationId = applicationId;

                task.ProjectId = parentTask.ProjectId;



                // Get all files relations assign to template then add new relation to the new copied task
                var fileListResult = await _fileManagementClient.GetFilesByRelatedObject(applicationId, originalId, true);
                var fileObjectRelations = fileListResult.Select(x => new GALREVAN.FileManagementService.Models.FileObjectsRelation
                {
                    FileId = x.Id,
                    RelatedObjectId = newId
                });
                fileObjectsRelations.AddRange(fileObjectRelations);
            }

            // Add each file relation by batch
            await _fileManagementClient.AddFileRelations(applicationId, fileObjectsRelations);
        }

        /// <summary>
        /// Re-keys live tasks into template copies with the same parent repointing as
        /// ProcessNewTasks, but it leaves Code, ProjectId and root ParentIds untouched. It skips
        /// file linking when the lookup returns null, and links all collected files through one
        /// AddFileRelations call after the loop.
        /// </summary>
        private async Task ConvertTaskToTemplate(Guid applicationId, List<PmTask> tasks)
        {
            var fileObjectsRelations = new List<FileManagementService.Models.FileObjectsRelation>();
            foreach (var task in tasks)
            {
                var newId = Guid.NewGuid();
                var originalId = task.Id;
                var children = tasks.Where(w => w.ParentId == task.Id);
                foreach (var child in children)
                {
                    child.ParentId = newId;
                }
                task.Id = newId;
                task.ApplicationId = applicationId;

                // Get all files relations assign to template then add new relation to the new copied task

                var fileListResult = await _fileManagementClient.GetFilesByRelatedObject(applicationId, originalId, true);
                if (fileListResult != null)
                {
                    var fileObjectRelations = fileListResult.Select(x => new GALREVAN.FileManagementService.Models.FileObjectsRelation
                    {
                        FileId = x.Id,
                        RelatedObjectId = newId
                    });
                    fileObjectsRelations.AddRange(fileObjectRelations);
                }
            }

            // Add each file relation by batch
            await _fileManagementClient.AddFileRelations(applicationId, fileObjectsRelations);
        }

        /// <summary>
        /// Loads the task to export and clears its ParentId so it becomes a template root; throws
        /// NotFoundException when the task is absent.
        /// </summary>
        private async Task<PmTask> GetParentTaskTemplate(Guid applicationId, Guid parentTaskId)
        {
            var parentTask = await _taskRepository.FindAsync(applicationId, parentTaskId);
            if (parentTask == null)
            {
                throw new NotFoundException("TaskNotFound");
            }
            parentTask.ParentId = null;

            return parentTask;
        }
    }
}
