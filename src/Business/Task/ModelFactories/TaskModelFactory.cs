/*
 * Converts PmTask entities into TaskViewModel objects one at a time, as lists or as pages, and
 * maps TaskBaseModel input back into PmTask entities. Each family of Create overloads fills in
 * defaults and then calls one full overload. In those defaults relations and status checking are
 * off, extended properties are loaded, and permissions are set only when an actor is passed. The
 * list and page forms map each task without extended properties and then fetch them for all tasks
 * in one repository call. Relation rows are recast from the current task's side, and the task on
 * the other end is loaded through the single-task Create.
 */
using AutoMapper;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Business.Shared.ModelFactories;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;

namespace GALREVAN.ProjectManagement.Business
{
    public class TaskModelFactory : PmBaseModelFactory, ITaskModelFactory
    {
        private readonly ITaskRepository _taskRepository;
        private readonly IPermissionValidator _permissionValidator;
        private readonly ITaskRelationRepository _taskRelationRepository;
        /// <summary>
        /// Used by every Create path that loads extended properties, either once per task or in one
        /// batch for a list or page.
        /// </summary>
        private readonly ITaskExtendPropertyRepository _taskExtendPropertyRepository;

        public TaskModelFactory(IPermissionValidator permissionValidator, ITaskRepository taskRepository,
            ITaskRelationRepository taskRelationRepository, ITaskExtendPropertyRepository taskExtendPropertyRepository)
        {
            _permissionValidator = permissionValidator;
            _taskRepository = taskRepository;
            _taskRelationRepository = taskRelationRepository;
            _taskExtendPropertyRepository = taskExtendPropertyRepository;
        }

        /// <summary>
        /// 把工作任務物件轉換成 TaskViewModel
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public async Task<TaskViewModel> Create(PmTask task)
        {
            // Relations are off and there is no actor; further down the chain status checking
            // stays off and extended properties are loaded.
            return await Create(task, includeRelation: false, actor: null);
        }

        /// <summary>
        /// 把工作任務物件轉換成 TemplateTaskModel
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public async Task<TemplateTaskModel> CreateTemplate(PmTask task)
        {
            // Only maps the task: no relations, extended properties or permissions are added.
            // Nothing is awaited, so the method completes synchronously.
            return PmMapperUtils.PmTaskMapper().Map<PmTask, TemplateTaskModel>(task);
        }

        /// <summary>
        /// 把工作任務物件轉換成 TaskViewModel
        /// </summary>
        /// <param name="task">工作任務物件</param>
        /// <param name="actor">操作者屬性物件</param>
        /// <returns>工作任務物件</returns>
        public async Task<TaskViewModel> Create(PmTask task, RequestUser actor)
        {
            return await Create(task, includeRelation: false, actor: actor);
        }

        /// <summary>
        /// 把工作任務物件轉換成 TaskViewModel
        /// </summary>
        /// <param name="task">工作任務物件</param>
        /// <param name="includeRelation">是否包含關聯檔</param>
        /// <returns>工作任務物件</returns>
        public async Task<TaskViewModel> Create(PmTask task, bool includeRelation, RequestUser actor)
        {
            return await Create(task, includeRelation, verifyStatus: false, actor);
        }

        /// <summary>
        /// 把工作任務物件轉換成 TaskViewModel
        /// </summary>
        /// <param name="task">工作任務物件</param>
        /// <param name="includeRelation">是否包含關聯檔</param>
        /// <param name="verifyStatus">是否要重新checkS 狀態</param>
        /// <returns>工作任務物件</returns>
        public async Task<TaskViewModel> Create(PmTask task, bool includeRelation, bool verifyStatus, RequestUser actor)
        {
            // Every single-task chain reaches the five-argument overload with getExtendProperty
            // true, so each converted task costs one extended-property query.
            return await Create(task, includeRelation, verifyStatus, getExtendProperty: true, actor: actor);
        }

        /// <summary>
        /// 把工作任務物件轉換成 TaskViewModel
        /// </summary>
        /// <param name="task">工作任務物件</param>
        /// <param name="includeRelation">是否包含關聯檔</param>
        /// <param name="verifyStatus">是否要重新checkS 狀態</param>
        /// <param name="getExtendProperty"></param>
        /// <returns>工作任務物件</returns>
        public async Task<TaskViewModel> Create(PmTask task, bool includeRelation, bool verifyStatus, 
            bool getExtendProperty, RequestUser actor)
        {
            var mapper = PmMapperUtils.PmTaskMapper();
            // The mapper fills the base fields, and every later step only adds to this viewModel.
            var viewModel = mapper.Map<PmTask, TaskViewModel>(task);

            // BuildRelations loads each related task with relations off, so relation loading goes
            // only one level deep.
            if (includeRelation)
            {
                var relations = await this.BuildRelations(task.ApplicationId, task.Id);
                viewModel.RelatedTasks = relations.ToList();
            }

            if (verifyStatus)
            {
                VerifyStatusByDate(task, viewModel);
            }

            if (getExtendProperty)
            {
                // This is one repository call per task. The list and page overloads pass false
                // here and batch the lookup instead.
                var extendProperty = await _taskExtendPropertyRepository.GetTaskExtendPropertiesAsync(task.ApplicationId,
                    task.Id);
                // When the task has no extended-property row, TaskExtendPropertiesModel keeps
                // whatever the mapper set.
                if (extendProperty != null)
                {
                    viewModel.TaskExtendPropertiesModel =
                        AutoMapperUtils.AutoMap<PmTaskExtendProperty, TaskExtendPropertiesModel>(extendProperty);
                }
            }

            // Without an actor, the permission fields stay as the mapper left them.
            if (actor != null)
            {
                _permissionValidator.SetModelPermission(viewModel, actor);
            }
            
            return viewModel;
        }

        /// <summary>
        /// 把工作任務物件列轉換成 TaskViewModel列
        /// </summary>
        /// <param name="tasks">工作任務物件列</param>
        /// <returns>TaskViewModel列</returns>
        public async Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks)
        {
            // Under these defaults there is no status check and no actor, and extended properties
            // are loaded in one batch.
            return await Create(tasks, verifyStatus: false);
        }

        /// <summary>
        /// 把工作任務物件列轉換成 TaskViewModel列
        /// </summary>
        /// <param name="tasks">工作任務物件列</param>
        /// <param name="verifyStatus">是否要重新checkS 狀態</param>
        /// <returns>TaskViewModel列</returns>
        public async Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, bool verifyStatus)
        {
            return await Create(tasks, verifyStatus, actor: null);
        }

        /// <summary>
        /// 把工作任務物件列轉換成 TaskViewModel列
        /// </summary>
        /// <param name="tasks">工作任務物件列</param>
        /// <param name="actor">操作者屬性物件</param>
        /// <returns>TaskViewModel列</returns>
        public async Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, RequestUser actor)
        {
            return await Create(tasks, false, actor);
        }

        /// <summary>
        /// 把工作任務物件列轉換成 TaskViewModel列
        /// </summary>
        /// <param name="tasks">工作任務物件列</param>
        /// <param name="verifyStatus">是否要重新checkS 狀態</param>
        /// <param name="actor">操作者屬性物件</param>
        /// <returns>TaskViewModel列</returns>
        public async Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, bool verifyStatus, RequestUser actor)
        {
            return await Create(tasks, verifyStatus, getExtendProperty: true, actor: actor);
        }

        /// <summary>
        /// 把工作任務物件列轉換成 TaskViewModel列
        /// </summary>
        /// <param name="tasks">工作任務物件列</param>
        /// <param name="verifyStatus">是否要重新checkS 狀態</param>
        /// <param name="getExtendProperty"></param>
        /// <returns>TaskViewModel列</returns>
        public async Task<IEnumerable<TaskViewModel>> Create(IEnumerable<PmTask> tasks, bool verifyStatus, 
            bool getExtendProperty, RequestUser actor)
        {
            // Each task goes through the single Create with relations and extended properties off.
            // Only status checking and permissions follow the caller's flags here.
            var res = await tasks.SelectAsync(async x => await Create(x, includeRelation: false, verifyStatus: verifyStatus, getExtendProperty: false, actor: actor));
            // An empty input skips the repository call entirely.
            if (res != null && res.Any() && getExtendProperty)
            {
                // One call covers all ids and is keyed by the first model's ApplicationId, so
                // every task in the list is looked up under that one application.
                var extendProperties = await _taskExtendPropertyRepository.GetTasksExtendPropertiesAsync(
                    res.FirstOrDefault().ApplicationId, res.Select(x => x.Id));
                if (extendProperties != null && extendProperties.Any())
                {
                    foreach (var task in res)
                    {
                        // Rows are matched by TaskId with a linear search per task. For example,
                        // three tasks and two matching rows give two assignments, and the third
                        // task keeps its mapped value.
                        var taskExtendProperty = extendProperties.FirstOrDefault(x => x.TaskId == task.Id);
                        if (taskExtendProperty != null)
                        {
                            task.TaskExtendPropertiesModel =
                                AutoMapperUtils.AutoMap<PmTaskExtendProperty, TaskExtendPropertiesModel>(
                                    taskExtendProperty);
                        }
                    }
                }
            }
            
            return res.ToList();
        }

        /// <summary>
        /// 把工作任務分頁物件轉換成 TaskViewModel分頁物件
        /// </summary>
        /// <param name="taskPage"></param>
        /// <returns></returns>
        public async Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage)
        {
            // Under these defaults there is no status check and no actor, and extended properties
            // are batched.
            return await Create(taskPage, actor: null);
        }

        /// <summary>
        /// 把工作任務分頁物件轉換成 TaskViewModel分頁物件
        /// </summary>
        /// <param name="taskPage"></param>
        /// <param name="verifyStatus"></param>
        /// <returns></returns>
        public async Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, bool verifyStatus)
        {
            return await Create(taskPage, verifyStatus, actor: null);
        }

        /// <summary>
        /// 把工作任務分頁物件轉換成 TaskViewModel分頁物件
        /// </summary>
        /// <param name="taskPage"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        public async Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, RequestUser actor)
        {
            return await Create(taskPage, false, actor);
        }

        /// <summary>
        /// 把工作任務分頁物件轉換成 TaskViewModel分頁物件
        /// </summary>
        /// <param name="taskPage"></param>
        /// <param name="verifyStatus"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        public async Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, bool verifyStatus, RequestUser actor)
        {
            return await Create(taskPage, verifyStatus, getExtendProperty: true, actor: actor);
        }

        /// <summary>
        /// 把工作任務分頁物件轉換成 TaskViewModel分頁物件
        /// </summary>
        /// <param name="taskPage"></param>
        /// <param name="verifyStatus"></param>
        /// <param name="getExtendProperty"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        public async Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> taskPage, bool verifyStatus,
            bool getExtendProperty, RequestUser actor)
        {
            // TotalRecords, CurrentPage and PageSize are copied unchanged; only the page content
            // is converted.
            var res = new Pagination<TaskViewModel>(taskPage.TotalRecords, taskPage.CurrentPage, taskPage.PageSize);
            // This applies the same per-task mapping and batched extended-property step as the
            // list overload to the page's Content.
            var lst = await taskPage.Content.SelectAsync(async x =>
                await Create(x, includeRelation: false, verifyStatus: verifyStatus, getExtendProperty: false, actor: actor));
            if (lst != null && lst.Any() && getExtendProperty)
            {
                var extendProperties = await _taskExtendPropertyRepository.GetTasksExtendPropertiesAsync(
                    lst.FirstOrDefault().ApplicationId, lst.Select(x => x.Id));
                if (extendProperties != null && extendProperties.Any())
                {
                    foreach (var task in lst)
                    {
                        var taskExtendProperty = extendProperties.FirstOrDefault(x => x.TaskId == task.Id);
                        if (taskExtendProperty != null)
                        {
                            task.TaskExtendPropertiesModel =
                                AutoMapperUtils.AutoMap<PmTaskExtendProperty, TaskExtendPropertiesModel>(
                                    taskExtendProperty);
                        }
                    }
                }
            }
            
            // Content is assigned after the extended properties have been attached to each model.
            res.Content = lst.ToList();
            
            return res;
        }

        /// <summary>
        /// 把 TaskBaseModel物件轉換成 PmTask物件
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<PmTask> ConvertToPmTask(TaskBaseModel model)
        {
            PmTask task = PmMapperUtils.PmTaskMapper().Map<TaskBaseModel, PmTask>(model);
            if (task.MetadataContentObjs != null && task.MetadataContentObjs.Any())
            {
                // Metadata items whose Id is Guid.Empty get a fresh Guid, and items that already
                // have an Id keep it. Converting the same model twice therefore gives its new
                // items different Ids each time.
                foreach (var item in task.MetadataContentObjs.Where(x => x.Id == Guid.Empty))
                {
                    item.Id = Guid.NewGuid();
                }
            }
            // Nothing here awaits; Task.FromResult wraps the finished entity to fit the async
            // signature.
            return await Task.FromResult(task);
        }

        /// <summary>
        /// 多筆轉換
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public async Task<IEnumerable<PmTask>> ConvertToPmTask(IEnumerable<TaskBaseModel> models)
        {
            // Each model goes through the single-item overload, so metadata Ids are filled in the
            // same way.
            return await models.SelectAsync(async x => await ConvertToPmTask(x));
        }


        /// <summary>
        /// Turns every relation row the repository returns for the task into a RelatedTaskModel
        /// seen from this task's side. Rows are handled one after another, and each may await a
        /// task lookup.
        /// </summary>
        protected virtual async Task<IEnumerable<RelatedTaskModel>> BuildRelations(Guid applicationId, Guid taskId)
        {
            List<RelatedTaskModel> relatedTasks = new List<RelatedTaskModel>();
            var relations = await _taskRelationRepository.GetByTaskAsync(applicationId, taskId);
            foreach (PmTaskRelation tr in relations)
            {
                relatedTasks.Add(await BuildRelationByTask(applicationId, taskId, tr));
            }

            return relatedTasks;
        }

        /// <summary>
        /// A relation row holds Object1Key as a Guid and Object2Key as a string. For the paired
        /// types the stored type reads from Object1's side. When the current task is Object2, the
        /// type flips to its opposite and the other end becomes Object1Key.
        /// </summary>
        protected virtual async Task<RelatedTaskModel> BuildRelationByTask(Guid applicationId, Guid taskId, PmTaskRelation relation)
        {
            RelationTypeEnums relationType;
            // Stays Guid.Empty unless another task is identified. Guid.TryParse also leaves it
            // empty when Object2Key is not a Guid, and then no task is loaded.
            Guid relationObjId = Guid.Empty;
            string relationObjName = string.Empty;
            if (relation.RelationTypeObj == RelationTypeEnums.PreDependent)
            {
                relationType = RelationTypeEnums.PreDependent;
                Guid.TryParse(relation.Object2Key, out relationObjId);
                // The comparison ignores case against the Guid's string form. Example: a
                // PreDependent row with Object1Key A and Object2Key B, built for task B, matches
                // here and becomes Dependent on A. Built for task A, the same row stays
                // PreDependent on B.
                if (relation.Object2Key.Equals(taskId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    relationType = RelationTypeEnums.Dependent;
                    relationObjId = relation.Object1Key;
                }
            }
            else if (relation.RelationTypeObj == RelationTypeEnums.Dependent)
            {
                relationType = RelationTypeEnums.Dependent;
                Guid.TryParse(relation.Object2Key, out relationObjId);
                if (relation.Object2Key.Equals(taskId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    relationType = RelationTypeEnums.PreDependent;
                    relationObjId = relation.Object1Key;
                }
            }
            else if (relation.RelationTypeObj == RelationTypeEnums.ClaimFrom)
            {
                relationType = RelationTypeEnums.ClaimFrom;
                Guid.TryParse(relation.Object2Key, out relationObjId);
                if (relation.Object2Key.Equals(taskId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    relationType = RelationTypeEnums.ClaimTo;
                    relationObjId = relation.Object1Key;
                }
            }
            else if (relation.RelationTypeObj == RelationTypeEnums.ClaimTo)
            {
                relationType = RelationTypeEnums.ClaimTo;
                Guid.TryParse(relation.Object2Key, out relationObjId);
                if (relation.Object2Key.Equals(taskId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    relationType = RelationTypeEnums.ClaimFrom;
                    relationObjId = relation.Object1Key;
                }
            }
            else if (relation.RelationTypeObj == RelationTypeEnums.IssueTo)
            {
                relationType = RelationTypeEnums.IssueTo;
                Guid.TryParse(relation.Object2Key, out relationObjId);
                if (relation.Object2Key.Equals(taskId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    relationType = RelationTypeEnums.IssueFrom;
                    relationObjId = relation.Object1Key;
                }
            }
            else if (relation.RelationTypeObj == RelationTypeEnums.IssueFrom)
            {
                relationType = RelationTypeEnums.IssueFrom;
                Guid.TryParse(relation.Object2Key, out relationObjId);
                if (relation.Object2Key.Equals(taskId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    relationType = RelationTypeEnums.IssueTo;
                    relationObjId = relation.Object1Key;
                }
            }
            else if (relation.RelationTypeObj == RelationTypeEnums.Requirement)
            {
                // A Requirement row points at no task. Its name is Object2Key and Object2Name
                // joined, and relationObjId stays empty, so the name is not overwritten below.
                relationType = relation.RelationTypeObj;
                relationObjName = relation.Object2Key + relation.Object2Name;
            }
            else
            {
                // Any other type keeps its stored value from both sides, and only the other end's
                // id is chosen. If the task matches neither end, no task is loaded.
                relationType = relation.RelationTypeObj;
                if (relation.Object1Key.Equals(taskId))
                {
                    Guid.TryParse(relation.Object2Key, out relationObjId);
                }
                else if (relation.Object2Key.Equals(taskId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    relationObjId = relation.Object1Key;
                }
            }
            
            var relatedTask = new RelatedTaskModel()
            {
                RelationId = relation.Id,
                RelationType = relationType,
                Name = relationObjName,
            };

            // Only a resolved task is loaded, and its Name then replaces relationObjName.
            // Otherwise Task and RelationTaskId stay unset.
            if (relationObjId != Guid.Empty)
            {
                var pmTask = await _taskRepository.FindAsync(applicationId, relationObjId);
                // The single-argument Create loads extended properties but no relations and sets
                // no permissions, so related tasks carry no relations of their own.
                var taskModel = await Create(pmTask);
                relatedTask.Task = taskModel;
                relatedTask.RelationTaskId = taskModel.Id;
                relatedTask.Name = taskModel.Name;
            }

            return relatedTask;
        }
    }
}
