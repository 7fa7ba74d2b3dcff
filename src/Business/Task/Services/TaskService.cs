/*
 * Implements task operations for a project-management application: queries, saves, patches,
 * deletes and links to external objects, all scoped by an application id. Most paths load PmTask
 * entities from the task repository and return them as view models built by the task model
 * factory, sometimes with relations. Saves go through one batch SaveAsync, which fills defaults,
 * runs the before-save interceptors against a snapshot of the stored rows, persists, and then runs
 * the after-saved interceptors. Deletes refuse tasks that still have children, remove the task's
 * relation rows, and queue each after-delete interceptor as a Hangfire background job.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.ProjectManagement.Business.MapperProfiles;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using System.Linq.Expressions;
using Hangfire;

namespace GALREVAN.ProjectManagement.Business
{
    public partial class TaskService : PmBaseService, ITaskService
    {
        #region Properties
        protected readonly IProjectRepository _projectRepository;
        protected readonly ITaskRepository _taskRepository;
        protected readonly ITaskRelationRepository _taskRelationRepository;
        /// <summary>
        /// Each interceptor collection is sorted by its Order value every time it is used, so
        /// registration order does not decide the run order.
        /// </summary>
        protected readonly IEnumerable<ITaskBeforeSaveInterceptor> _taskBeforeSaveInterceptors;
        protected readonly IEnumerable<ITaskAfterSavedInterceptor> _taskAfterSavedInterceptors;
        protected readonly IEnumerable<ITaskAfterDeletedInterceptor> _taskAfterDeleteInterceptors;
        protected readonly ITaskModelFactory _taskModelFactory;
        private readonly ITaskRelationModelFactory _taskRelationModelFactory;
        #endregion

        #region Ctor
        /// <summary>
        /// Dependency-injection constructor; the permission validator goes to the base class, which
        /// exposes it as _permissionValidator for SetDefaultQuery.
        /// </summary>
        public TaskService(
            IProjectRepository projectRepository,
            ITaskRepository taskRepository,
            ITaskRelationRepository taskRelationRepository,
            IEnumerable<ITaskBeforeSaveInterceptor> taskBeforeSaveInterceptors,
            IEnumerable<ITaskAfterSavedInterceptor> taskAfterSavedInterceptors,
            IEnumerable<ITaskAfterDeletedInterceptor> taskAfterDeleteInterceptors,
            IPermissionValidator permissionValidator,
            ITaskModelFactory taskModelFactory,
            ITaskRelationModelFactory taskRelationModelFactory,
            ILogger<TaskService> logger) : base(permissionValidator, logger)
        {
            _taskRepository = taskRepository;
            _taskRelationRepository = taskRelationRepository;
            _taskBeforeSaveInterceptors = taskBeforeSaveInterceptors;
            _taskAfterSavedInterceptors = taskAfterSavedInterceptors;
            _projectRepository = projectRepository;
            _taskAfterDeleteInterceptors = taskAfterDeleteInterceptors;
            _taskModelFactory = taskModelFactory;
            _taskRelationModelFactory = taskRelationModelFactory;
        }
        #endregion

        #region Query APIs
        /// <summary>
        /// Passes the query straight to the repository; unlike GetAllAsync it does not apply the
        /// paging defaults or the permission filter from SetDefaultQuery.
        /// </summary>
        public virtual async Task<IEnumerable<PmTask>> ListAllAsync(Guid applicationId, TaskQueryModel q)
        {
            return await _taskRepository.ListAllAsync(applicationId, q);
        }

        public virtual async Task<int> CountAllAsync(Guid applicationId, TaskQueryModel q)
        {
            return await _taskRepository.CountAllAsync(applicationId, q);
        }

        /// <summary>
        /// SetDefaultQuery runs first so the repository sees the paging defaults and the actor's
        /// permission restrictions; the factory is then asked to build models with its true flag.
        /// </summary>
        public virtual async Task<GALREVAN.Framework.Common.Pagination<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel q, RequestUser actor)
        {
            SetDefaultQuery(applicationId, q, actor);
            var data = await _taskRepository.GetAllAsync(applicationId, q);
            return await _taskModelFactory.Create(data, true, actor);
        }

        public virtual async Task<GALREVAN.Framework.Common.Pagination<TaskViewModel>> GetByProjectAsync(Guid applicationId, Guid projectId, TaskQueryModel q, RequestUser actor)
        {
            // This writes into the caller's query object, so any ProjectId already set on q is
            // replaced.
            q.ProjectId = projectId;
            return await GetAllAsync(applicationId, q, actor);
        }

        public virtual async Task<IEnumerable<PmTask>> ListByProjectAsync(Guid applicationId, Guid? projectId)
        {
            return await _taskRepository.ListByProjectAsync(applicationId, projectId);
        }

        public virtual async Task<IEnumerable<PmTask>> ListByParentTaskAsync(Guid applicationId, Guid parentTaskId)
        {
            return await _taskRepository.ListByParentTaskAsync(applicationId, parentTaskId);
        }

        public virtual async Task<TaskViewModel> FindAsync(Guid applicationId, Guid taskId, RequestUser actor)
        {
            return await FindAsync(applicationId, taskId, false, actor);
        }

        /// <summary>
        /// Loads by id only to get the task's code, then builds the model through FindByCodeAsync;
        /// if no task has that id the code is null and the result is null.
        /// </summary>
        public virtual async Task<TaskViewModel> FindAsync(Guid applicationId, Guid taskId, bool includeRelation, RequestUser actor)
        {
            var task = await _taskRepository.FindAsync(applicationId, taskId);
            return await FindByCodeAsync(applicationId, task?.Code, includeRelation, actor);
        }

        public virtual async Task<TaskViewModel> FindByCodeAsync(Guid applicationId, string code, RequestUser actor)
        {
            return await FindByCodeAsync(applicationId, code, false, actor);
        }

        public virtual async Task<TaskViewModel> FindByCodeAsync(Guid applicationId, string code, bool includeRelation, RequestUser actor)
        {
            // Null, empty or whitespace-only codes return null without a repository call.
            if (string.IsNullOrWhiteSpace(code))
                return null;

            var task = await _taskRepository.FindByCodeAsync(applicationId, code);
            if (task == null)
                return null;

            return await _taskModelFactory.Create(task, includeRelation, true, actor);
        }

        /// <summary>
        /// The id is nullable and is passed to the repository as is; the factory overload used here
        /// takes no include-relation flag.
        /// </summary>
        public virtual async Task<IEnumerable<TaskViewModel>> GetAncestorsAsync(Guid applicationId, Guid? childId, RequestUser actor)
        {
            var tasks = await _taskRepository.GetAncestorsAsync(applicationId, childId);
            return await _taskModelFactory.Create(tasks, actor);
        }

        public virtual async Task<IEnumerable<TaskViewModel>> GetDescendantsAsync(Guid applicationId, Guid? parentId, RequestUser actor)
        {
            var tasks = await _taskRepository.GetDescendantsAsync(applicationId, parentId);
            return await _taskModelFactory.Create(tasks, actor);
        }
        #endregion

        #region CRUD
        /// <summary>
        /// Makes the task a child of parentTaskId and also stores a Task-type relation row, with
        /// the parent as Object1Key and the saved child's id as a string in Object2Key.
        /// </summary>
        public virtual async Task<TaskViewModel> SaveSubTaskAsync(Guid applicationId, Guid parentTaskId, PmTask task, RequestUser actor)
        {
            task.ParentId = parentTaskId;
            SetAcl(task, null);// Assign default creator, owner, permission...

            // The relation is written only after this save, because Object2Key needs the Id from
            // the saved view model.
            var saveResult = await SaveAsync(applicationId, task, actor);

            PmTaskRelation pmTaskRelation = new PmTaskRelation
            {
                Object1Key = parentTaskId,
                Object2Key = saveResult.Id.ToString(),
                Object2Name = task.Code,
                RelationTypeObj = RelationTypeEnums.Task
            };
            _ = await _taskRelationRepository.SaveAsync(applicationId, pmTaskRelation, actor.UserId);

            return saveResult;
        }

        public virtual async Task<TaskViewModel> SaveAsync(Guid applicationId, PmTask task, RequestUser actor)
        {
            return (await SaveAsync(applicationId, new[] { task }, actor)).FirstOrDefault();
        }

        /// <summary>
        /// When relations are supplied, they are saved after the task and the task is reloaded with
        /// includeRelation true so the returned model shows them; without relations the plain save
        /// result is returned.
        /// </summary>
        public virtual async Task<TaskViewModel> SaveAsync(Guid applicationId, PmTask task, IEnumerable<PmTaskRelation> taskRelations, RequestUser actor)
        {
            var result = (await SaveAsync(applicationId, new[] { task }, actor)).FirstOrDefault();

            if (taskRelations != null && taskRelations.Any())
            {
                // Keyed by task.Id read from the entity that was passed in, not from result.
                await _taskRelationRepository.SaveAsync(applicationId, taskRelations, task.Id, actor.UserId);
                return await FindAsync(applicationId, task.Id, true, actor);
            }

            return result;
        }

        /// <summary>
        /// Trigger save process, i.e. Update OR Insert if have a new entity
        /// </summary>
        /// <param name="applicationId">The unique identifier of the application instance.</param>
        /// <param name="tasks">Use to Save a new/update tasks</param>
        /// <param name="actor">user/Actor current logined</param>
        /// <returns>A collection of the saved models.</returns>
        public virtual async Task<IEnumerable<TaskViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, RequestUser actor)
        {
            // Set a default save setting for reorder
            return await SaveAsync(applicationId, tasks, true, actor);
        }

        /// <summary>
        /// Applies defaults to every task, snapshots the stored versions, runs the before-save
        /// interceptors, saves in one repository call, runs the after-saved interceptors, and
        /// builds models. The tasks sequence is walked several times, so it has to give back the
        /// same objects each time for the defaults set in the first loop to reach the repository.
        /// </summary>
        public virtual async Task<IEnumerable<TaskViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, bool reorder, RequestUser actor)
        {
            foreach (var task in tasks) // loop so that we can set some default values base on some conditions
            {
                // Tasks moving to Done or Close get FinishDate set to local DateTime.Now only when
                // none is set yet; a FinishDate already set, for example by the caller, is kept.
                if (task.StatusObj == PmStatusEnums.Done || task.StatusObj == PmStatusEnums.Close)
                {
                    // Auto update end date
                    if (!task.FinishDate.HasValue)
                        task.FinishDate = DateTime.Now;
                }

                // ApplicationId is always overwritten with the method argument, whatever the
                // incoming task carried.
                task.ApplicationId = applicationId;
                SetOwnerIfNeeded(task, actor);// Can not set this default value at top level, we need to check update or save elsewhere
                SetPermission(task, actor);
                SetAcl(task, null);
            }

            // Loads the stored rows for the incoming ids before anything is saved; these act as
            // the old values handed to both interceptor stages.
            var existingTasks = await _taskRepository.ListByListIdsAsync(applicationId, tasks.Select(x => x.Id));
            var oldTasks = existingTasks.Clone();
            // Run interceptor
            foreach (var interceptor in _taskBeforeSaveInterceptors.OrderBy(x => x.Order))
            {
                // Tasks with an empty Id are skipped here. Interceptors form the outer loop, so
                // the first interceptor by Order sees every task before the next one starts. A
                // task whose Id matches no stored row gets a null oldTask.
                foreach (var task in tasks.Where(x => x.Id != Guid.Empty))
                {
                    // We filter add new item to intercept because it can not have any changes
                    // So can we get the old<existing> task by Id to compare changes here
                    var oldTask = oldTasks.FirstOrDefault(x => x.Id == task.Id)?.Clone();

                    // Run intercept
                    await interceptor.Intercept(oldTask, task);
                }
            }


            // Save tasks
            var res = await _taskRepository.SaveAsync(applicationId, tasks, reorder, actor.UserId);

            // Raise saved event
            foreach (var interceptor in _taskAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                // Runs over the repository's returned tasks. A task with no row loaded before the
                // save gets a null oldTask, so an after-saved interceptor can tell an insert from
                // an update that way.
                foreach (var task in res.Where(x => x.Id != Guid.Empty))
                {
                    // We filter add new item to intercept because it can not have any changes
                    // So can we get the old<existing> task by Id to compare changes here
                    var oldTask = oldTasks.FirstOrDefault(x => x.Id == task.Id)?.Clone();

                    // Run intercept
                    await interceptor.Intercept(applicationId, oldTask, task, actor);
                }
            }

            // The factory is asked to build the models from the repository's returned entities,
            // not from the input objects.
            return await _taskModelFactory.Create(res, true, actor);
        }

        /// <summary>
        /// Patches a single task through the batch overload, then replaces its relations with those
        /// converted from task.RelatedTasks. If the patch returns nothing, null comes back and no
        /// relations are touched.
        /// </summary>
        public virtual async Task<TaskViewModel> PatchUpdateAsync(Guid applicationId, TaskPatchRequestModel task, RequestUser actor)
        {
            var taskRes = (await PatchUpdateAsync(applicationId, new[] { task }, actor)).FirstOrDefault();
            if (taskRes == null)
                return null;

            var pmTaskRelations = await _taskRelationModelFactory.ConvertToPmTaskRelations(taskRes.Id, task.RelatedTasks);
            // A null conversion result means relations are left unchanged and the patched model is
            // returned without reloading.
            if (pmTaskRelations != null)
            {
                await _taskRelationRepository.SaveAsync(applicationId, pmTaskRelations, taskRes.Id, actor.UserId);
                return await FindAsync(applicationId, taskRes.Id, true, actor);
            }

            return taskRes;

        }

        /// <summary>
        /// Passes reorder as true to the overload that does the patching.
        /// </summary>
        public virtual async Task<IEnumerable<TaskViewModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, RequestUser actor)
        {
            return await PatchUpdateAsync(applicationId, tasks, true, actor);
        }
        #endregion

        #region Delete

        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, RequestUser actor)
        {
            return await DeleteAsync(applicationId, taskId, true, actor);
        }

        /// <summary>
        /// GetDescendantsAsync may include the task itself, so only entries with another id count
        /// as children. For example, a task with one subtask throws TaskContainsChildren, and
        /// nothing is deleted.
        /// </summary>
        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, bool reorder, RequestUser actor)
        {
            var descendants = await _taskRepository.GetDescendantsAsync(applicationId, taskId);
            if (descendants != null && descendants.Any(x => x.Id != taskId))
                throw new InvalidOperationException("TaskContainsChildren");

            // The relation rows are removed by the Id of the entity the repository returns from
            // the delete.
            var deletedTask = await _taskRepository.DeleteAsync(applicationId, taskId, reorder);
            await _taskRelationRepository.DeleteByTaskAsync(applicationId, deletedTask.Id);

            // Each interceptor is queued as a Hangfire job instead of being awaited, so it runs
            // after this method returns and its failure does not undo the deletion. The arguments
            // are serialized when the job is queued.
            foreach (var interceptor in _taskAfterDeleteInterceptors.OrderBy(x => x.Order))
                BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, deletedTask, actor));

            return deletedTask;
        }

        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, string taskCode, RequestUser actor)
        {
            return await DeleteAsync(applicationId, taskCode, true, actor);
        }

        /// <summary>
        /// Unlike the id overload, this checks only direct children via ListByParentTaskAsync. The
        /// check runs only when a task with the code is found; otherwise the repository delete is
        /// still called.
        /// </summary>
        public virtual async Task<PmTask> DeleteAsync(Guid applicationId, string taskCode, bool reorder, RequestUser actor)
        {
            var task = await _taskRepository.FindByCodeAsync(applicationId, taskCode);
            if (task != null && (await _taskRepository.ListByParentTaskAsync(applicationId, task.Id)).Any())
                throw new InvalidOperationException("TaskContainsChildren");

            var deletedTask = await _taskRepository.DeleteAsync(applicationId, taskCode, reorder);
            await _taskRelationRepository.DeleteByTaskAsync(applicationId, deletedTask.Id);

            foreach (var interceptor in _taskAfterDeleteInterceptors.OrderBy(x => x.Order))
                BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, deletedTask, actor));

            return deletedTask;
        }

        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor)
        {
            return await DeleteManyAsync(applicationId, deleteIds, true, actor);
        }

        /// <summary>
        /// A task may be deleted along with its descendants if every descendant is also in
        /// deleteIds. For example, deleting {A, B} where B is A's only child passes, but deleting
        /// {A} alone throws TaskContainsChildren before anything is removed.
        /// </summary>
        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, bool reorder, RequestUser actor)
        {
            foreach (var id in deleteIds)
            {
                var descendants = await _taskRepository.GetDescendantsAsync(applicationId, id);
                if (descendants.Any(x => x.Id != id && !deleteIds.Contains(x.Id)))
                    throw new InvalidOperationException("TaskContainsChildren");
            }

            var deletedTasks = await _taskRepository.DeleteManyAsync(applicationId, deleteIds, reorder);

            // Relations are removed one task at a time, in the order the repository returned the
            // deleted tasks.
            foreach (var deletedTaskId in deletedTasks.Select(x => x.Id))
                await _taskRelationRepository.DeleteByTaskAsync(applicationId, deletedTaskId);

            // One background job is queued for each pair of interceptor and deleted task; tasks
            // with an empty Id get no job.
            foreach (var interceptor in _taskAfterDeleteInterceptors.OrderBy(x => x.Order))
                foreach (var task in deletedTasks.Where(x => x.Id != Guid.Empty))
                    BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, task, actor));

            return deletedTasks;
        }

        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes, RequestUser actor)
        {
            return await DeleteManyAsync(applicationId, taskCodes, true, actor);
        }

        /// <summary>
        /// Unlike the id-based batch, this overload does no child check before deleting by code.
        /// </summary>
        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, string[] taskCodes, bool reorder, RequestUser actor)
        {
            var deletedTasks = await _taskRepository.DeleteManyAsync(applicationId, taskCodes, reorder);

            foreach (var deletedTaskId in deletedTasks.Select(x => x.Id))
                await _taskRelationRepository.DeleteByTaskAsync(applicationId, deletedTaskId);

            foreach (var interceptor in _taskAfterDeleteInterceptors.OrderBy(x => x.Order))
                foreach (var task in deletedTasks.Where(x => x.Id != Guid.Empty))
                    BackgroundJob.Enqueue(() => interceptor.Intercept(applicationId, task, actor));

            return deletedTasks;
        }
        #endregion

        #region Special Interface Methods

        /// <summary>
        /// Sets the external object id, type and action on each listed task that exists; ids with
        /// no stored task are left out. The patch goes straight to the repository, so no
        /// interceptors run and raw entities are returned.
        /// </summary>
        public virtual async Task<IEnumerable<PmTask>> LinkTaskExternal(Guid applicationId, TaskExternalLinkModel model, RequestUser actor)
        {
            var oldTasks = await _taskRepository.ListAllAsync(applicationId, new TaskQueryModel
            {
                ListId = model.ListTaskId.ToList(),
            });

            var patchRequests = oldTasks.Select(x => new TaskPatchRequestModel
            {
                Id = x.Id,
                ObjectId = model.ObjectId,
                ObjectType = model.ObjectType,
                ObjectAction = model.ObjectAction,
            });

            return await _taskRepository.PatchUpdateAsync(applicationId, patchRequests, actor.UserId);
        }

        /// <summary>
        /// Clears the three external-link fields and saves through the full SaveAsync, so defaults,
        /// both interceptor stages and reordering all apply. An unknown id throws
        /// NotFoundException.
        /// </summary>
        public virtual async Task<TaskViewModel> UnlinkTaskExternal(Guid applicationId, Guid taskId, RequestUser actor)
        {
            var task = await _taskRepository.FindAsync(applicationId: applicationId, taskId: taskId);
            if (task == null) throw new NotFoundException("TaskNotFound");

            task.ObjectAction = null;
            task.ObjectId = null;
            task.ObjectType = null;

            return await SaveAsync(applicationId, task, actor);
        }

        /// <summary>
        /// Returns the first task on the first page of a reference query. It does not go through
        /// SetDefaultQuery, so no default paging or permission filter from this class is applied.
        /// </summary>
        public virtual async Task<PmTask> GetByRef(Guid applicationId, Guid refId, string refType, string refAction)
        {
            return (await _taskRepository.GetAllAsync(applicationId, new TaskQueryModel { RefObjectId = refId, RefAction = refAction, RefType = refType })).Content.FirstOrDefault();
        }

        public virtual async Task<Framework.Common.Pagination<PmTask>> GetListTaskLinkByObjectId(Guid applicationId, Guid objectId)
        {
            // PageSize is set to int.MaxValue so all linked tasks come back in one page.
            var q = new TaskQueryModel()
            {
                PageSize = int.MaxValue,
                RefObjectId = objectId,
            };
            return await _taskRepository.GetAllAsync(applicationId, q);
        }

        /// <summary>
        /// With explicit task ids, those tasks are marked Done whatever their status. Otherwise
        /// every task except those already Done that matches ObjectId and ObjectAction is marked,
        /// which includes Close tasks. The patch goes straight to the repository, so SaveAsync's
        /// FinishDate stamping and interceptors are not run here.
        /// </summary>
        public virtual async Task<IEnumerable<PmTask>> MarkTaskDone(Guid applicationId, TaskExternalLinkModel model, RequestUser actor)
        {
            var oldTasks = new List<PmTask>();
            // A null or empty ListTaskId selects the object-based query below.
            if (model.ListTaskId != null && model.ListTaskId.Length > 0)
            {
                oldTasks = (await _taskRepository.ListAllAsync(applicationId, new TaskQueryModel
                {
                    ListId = model.ListTaskId.ToList(),
                })).ToList();
            }
            else
            {
                oldTasks = (await _taskRepository.ListAllAsync(applicationId, new TaskQueryModel
                {
                    StatusObjs = Enum.GetValues<PmStatusEnums>().Where(x => x != PmStatusEnums.Done).ToList(),
                    ObjectId = model.ObjectId,
                    ObjectAction = model.ObjectAction
                })).ToList();
            }

            var patchRequests = oldTasks.Select(x => new TaskPatchRequestModel
            {
                Id = x.Id,
                StatusObj = PmStatusEnums.Done,
            });

            return await _taskRepository.PatchUpdateAsync(applicationId, patchRequests, actor.UserId);
        }

        #endregion
        #region Protected

        /// <summary>
        /// Fills in page size 20 and page 1 only when they are null, so explicit values, even zero,
        /// are kept. It then forces the application id and lets the permission validator apply the
        /// actor's restrictions.
        /// </summary>
        protected virtual void SetDefaultQuery(Guid applicationId, TaskQueryModel q, RequestUser actor)
        {
            q.PageSize = q.PageSize ?? 20;
            q.CurrentPage = q.CurrentPage ?? 1;
            q.ApplicationId = applicationId;
            q = _permissionValidator.BuildQueryModel(q, actor);
        }

        #endregion
    }
}
