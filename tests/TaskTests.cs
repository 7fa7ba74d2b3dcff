/*
 * Exercises the task service end to end against the shared database: codes and owners assigned on
 * save, reads and filtered lists, save interceptors, patches, permission checks, the left/right
 * numbering of the task tree, deletes with their rules and relations, and extend properties.
 * SaveTasks builds the same three-task project for most tests. Tree numbering is checked by
 * polling through WaitForTree and PmFixture.Eventually rather than right after a save, so asserts
 * on c_left, c_right or descendants wait until the expected values appear.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>Tasks saved, patched, read, listed, ordered as a tree and deleted; extend properties.</summary>
    [Collection("db")]
    public class TaskTests
    {
        private readonly PmFixture _fixture;
        /// <summary>
        /// A new application id per test instance, which is why project codes such as PRJ-0001 can
        /// be asserted exactly.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _u = PmFixture.NewUser();

        public TaskTests(PmFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Narrows the fixture's Call to ITaskService, so each test line names only the service
        /// method it runs.
        /// </summary>
        private Task<T> Tasks<T>(Func<ITaskService, Task<T>> call)
        {
            return _fixture.Call(call);
        }

        /// <summary>Project PRJ with task A ("bug"), B under A, and C (done).</summary>
        private async Task<(Guid Project, TaskViewModel A, TaskViewModel B, TaskViewModel C)> SaveTasks()
        {
            var project = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(_app, new PmProject { Code = "PRJ" }, _u));
            // A's Id is set up front so B can name it as ParentId inside the same batch, before
            // either task is stored.
            var a = new PmTask { Id = Guid.NewGuid(), ProjectId = project.Id, Name = "A", Type = "bug", Description = "first" };
            var b = new PmTask { ProjectId = project.Id, ParentId = a.Id, Name = "B", Type = "feature" };
            var c = new PmTask { ProjectId = project.Id, Name = "C", Type = "feature", StatusObj = PmStatusEnums.Done };
            // One batch save of A, B and C. The result is read in input order, which gives the
            // codes PRJ-0001 to PRJ-0003 asserted below.
            var saved = (await Tasks(x => x.SaveAsync(_app, new[] { a, b, c }, _u))).ToList();
            return (project.Id, saved[0], saved[1], saved[2]);
        }

        /// <summary>
        /// Polls until GetDescendantsAsync returns count entries, and the ?. makes a null result
        /// count as not ready yet. The count includes the parent itself: A with its single child B
        /// is waited for as 2.
        /// </summary>
        private async Task WaitForTree(Guid parentId, int count)
        {
            await PmFixture.Eventually(async () => (await Tasks(x => x.GetDescendantsAsync(_app, parentId, _u)))?.Count() == count);
        }

        [Fact]
        public async Task SavedTasksGetCodesOwnersAndAreReadAndListed()
        {
            var (project, a, b, c) = await SaveTasks();

            // Codes follow the project code and the order of the batch. The owner is the saving
            // user's id written as a string.
            Assert.Equal(new[] { "PRJ-0001", "PRJ-0002", "PRJ-0003" }, new[] { a.Code, b.Code, c.Code });
            Assert.Equal(new[] { _u.UserId.ToString() }, a.OwnerObj);
            // FinishDate is set only on C, the task that was saved with the Done status.
            Assert.Null(a.FinishDate);
            Assert.NotNull(c.FinishDate);

            Assert.Equal("A", (await Tasks(x => x.FindAsync(_app, a.Id, _u))).Name);
            Assert.Equal(a.Id, (await Tasks(x => x.FindByCodeAsync(_app, "PRJ-0001", _u))).Id);
            // With PageSize 2, TotalRecords still counts all 3 tasks while Content holds only 2.
            var page = await Tasks(x => x.GetByProjectAsync(_app, project, new TaskQueryModel { PageSize = 2 }, _u));
            Assert.Equal(3, page.TotalRecords);
            Assert.Equal(2, page.Content.Count);
            Assert.Equal(3, await Tasks(x => x.CountAllAsync(_app, new TaskQueryModel { ProjectId = project })));
            Assert.Equal(new[] { b.Id }, (await Tasks(x => x.ListByParentTaskAsync(_app, a.Id))).Select(x => x.Id));
            // The Types and StatusObjs filters each narrow the project's three tasks down to the
            // one task that matches.
            var bugs = await Tasks(x => x.ListAllAsync(_app, new TaskQueryModel { ProjectId = project, Types = new List<string> { "bug" } }));
            Assert.Equal(new[] { a.Id }, bugs.Select(x => x.Id));
            Assert.Equal(3, (await Tasks(x => x.ListByProjectAsync(_app, project))).Count());
            var done = await Tasks(x => x.ListAllAsync(_app, new TaskQueryModel { ProjectId = project, StatusObjs = new List<PmStatusEnums> { PmStatusEnums.Done } }));
            Assert.Equal(new[] { c.Id }, done.Select(x => x.Id));
        }

        [Fact]
        public async Task SavingATaskRunsTheSaveInterceptors()
        {
            var (_, a, _, _) = await SaveTasks();
            // The stored entity is read from the repository, renamed, and saved through the
            // single-task overload.
            var stored = await _fixture.Call<ITaskRepository, PmTask>(x => x.FindAsync(_app, a.Id));
            stored.Name = "A2";

            await Tasks(x => x.SaveAsync(_app, stored, _u));

            // RecordingTaskSaveInterceptor.Calls is static and shared by every test, so it is
            // filtered to A's id. The first save leaves an "after" call with no old task, and the
            // rename leaves a "before" and an "after" call, each carrying old name A and new name
            // A2.
            var calls = RecordingTaskSaveInterceptor.Calls.Where(x => x.NewTask.Id == a.Id).Select(x => (x.Kind, x.OldTask?.Name, x.NewTask.Name)).ToList();
            Assert.Contains(("after", null, "A"), calls);
            Assert.Contains(("before", "A", "A2"), calls);
            Assert.Contains(("after", "A", "A2"), calls);
        }

        [Fact]
        public async Task APatchChangesOnlyWhatItSets()
        {
            var (project, a, _, _) = await SaveTasks();

            // The patch sets only Id and Name. The read below checks that Code, Description,
            // ProjectId, owners and ACL keep their saved values.
            var patched = await Tasks(x => x.PatchUpdateAsync(_app, new TaskPatchRequestModel { Id = a.Id, Name = "A renamed" }, _u));

            Assert.Equal("A renamed", patched.Name);
            var read = await Tasks(x => x.FindAsync(_app, a.Id, _u));
            Assert.Equal(("A renamed", "PRJ-0001", "first", project), (read.Name, read.Code, read.Description, read.ProjectId.Value));
            Assert.Equal(a.OwnerObj, read.OwnerObj);
            Assert.Equal(a.ACLObject, read.ACLObject);
            // A patch without an Id creates a new task, which takes the next code, PRJ-0004, after
            // the three saved tasks.
            var created = await Tasks(x => x.PatchUpdateAsync(_app, new TaskPatchRequestModel { ProjectId = project, Name = "New" }, _u));
            Assert.NotEqual(Guid.Empty, created.Id);
            Assert.Equal("PRJ-0004", created.Code);
        }

        [Fact]
        public async Task AStrangerCanNeitherChangeNorListTheTasks()
        {
            var (project, a, _, _) = await SaveTasks();
            // A new user who neither saved nor owns the tasks.
            var stranger = PmFixture.NewUser();

            var stored = await _fixture.Call<ITaskRepository, PmTask>(x => x.FindAsync(_app, a.Id));
            stored.Name = "Changed";
            // Both a full save and a patch by the stranger raise InvalidOperationException with
            // the message "DoNotAllowToModify".
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Tasks(x => x.SaveAsync(_app, stored, stranger)));
            Assert.Equal("DoNotAllowToModify", error.Message);
            var patch = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Tasks(x => x.PatchUpdateAsync(_app, new TaskPatchRequestModel { Id = a.Id, Name = "Changed" }, stranger)));
            Assert.Equal("DoNotAllowToModify", patch.Message);
            // GetAllAsync filters by user: the same project query returns 0 records for the
            // stranger and 3 for the owner.
            Assert.Equal(0, (await Tasks(x => x.GetAllAsync(_app, new TaskQueryModel { ProjectId = project }, stranger))).TotalRecords);
            Assert.Equal(3, (await Tasks(x => x.GetAllAsync(_app, new TaskQueryModel { ProjectId = project }, _u))).TotalRecords);
        }

        [Fact]
        public async Task TheTreeIsNumberedAndOnlyTasksWithoutChildrenAreDeleted()
        {
            var (_, a, b, _) = await SaveTasks();
            // Waits until the tree lists B under A before the delete checks run.
            await WaitForTree(a.Id, 2);

            // The ancestors of B include B itself as well as A.
            var ancestors = await Tasks(x => x.GetAncestorsAsync(_app, b.Id, _u));
            Assert.Equal(new[] { a.Id, b.Id }.OrderBy(x => x), ancestors.Select(x => x.Id).OrderBy(x => x));
            // A still has child B, so deleting it by id, through DeleteManyAsync, or by code is
            // refused with "TaskContainsChildren".
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Tasks(x => x.DeleteAsync(_app, a.Id, _u)));
            Assert.Equal("TaskContainsChildren", error.Message);
            var many = await Assert.ThrowsAsync<InvalidOperationException>(() => Tasks(x => x.DeleteManyAsync(_app, new[] { a.Id }, _u)));
            Assert.Equal("TaskContainsChildren", many.Message);
            var byCode = await Assert.ThrowsAsync<InvalidOperationException>(() => Tasks(x => x.DeleteAsync(_app, a.Code, _u)));
            Assert.Equal("TaskContainsChildren", byCode.Message);

            await Tasks(x => x.DeleteAsync(_app, b.Id, _u));
            // After B is deleted, this polls until A is numbered as a leaf, with c_right equal to
            // c_left + 1 (for example 1 and 2), and its descendants are only itself.
            await PmFixture.Eventually(async () =>
                (await Tasks(x => x.ListByProjectAsync(_app, a.ProjectId))).Single(x => x.Id == a.Id) is { } numbered && numbered.c_right == numbered.c_left + 1
                && (await Tasks(x => x.GetDescendantsAsync(_app, a.Id, _u))).Count() == 1);
            await Tasks(x => x.DeleteAsync(_app, a.Id, _u));

            Assert.Null(await Tasks(x => x.FindAsync(_app, a.Id, _u)));
            // A second delete of the same id raises ArgumentException with the message
            // "TaskNotFound".
            var gone = await Assert.ThrowsAsync<ArgumentException>(() => Tasks(x => x.DeleteAsync(_app, a.Id, _u)));
            Assert.Equal("TaskNotFound", gone.Message);
            // The after-delete interceptor's Deleted list is static, so it is filtered to this
            // application and polled until both A and B appear.
            await PmFixture.Eventually(() => Task.FromResult(
                new[] { a.Id, b.Id }.All(id => RecordingTaskAfterDeletedInterceptor.Deleted.Any(x => x.ApplicationId == _app && x.Task.Id == id))));
        }

        [Fact]
        public async Task APatchThatOnlyMovesATaskRenumbersTheTree()
        {
            var (_, a, _, c) = await SaveTasks();
            await WaitForTree(a.Id, 2);

            // A patch that sets only ParentId moves C under A, so the tree under A then grows from
            // 2 entries to 3.
            await Tasks(x => x.PatchUpdateAsync(_app, new TaskPatchRequestModel { Id = c.Id, ParentId = a.Id }, _u));

            await WaitForTree(a.Id, 3);
        }

        [Fact]
        public async Task TasksDeletedBackToBackWhileTheTreeIsRenumberedAreAllDeleted()
        {
            var project = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(_app, new PmProject { Code = "MANY" }, _u));
            // Three rounds of 20 tasks in one project. Each round waits until every task has
            // c_left set, then deletes the tasks by code one after another and expects the project
            // to end up empty.
            for (var round = 0; round < 3; round++)
            {
                var tasks = (await Tasks(x => x.SaveAsync(_app, Enumerable.Range(0, 20).Select(i => new PmTask { ProjectId = project.Id, Name = $"T{i}" }).ToList(), _u))).ToList();
                await PmFixture.Eventually(async () => (await Tasks(x => x.ListByProjectAsync(_app, project.Id))).All(x => x.c_left is not null));

                foreach (var task in tasks)
                    await Tasks(x => x.DeleteAsync(_app, task.Code, _u));

                Assert.Empty(await Tasks(x => x.ListByProjectAsync(_app, project.Id)));
            }
        }

        [Fact]
        public async Task TasksAreDeletedByCodeAndManyWithTheirRelations()
        {
            var (project, a, b, c) = await SaveTasks();
            await WaitForTree(a.Id, 2);
            // Saved and deleted without a background reorder, which would renumber the tree while a delete checks it.
            var others = (await Tasks(x => x.SaveAsync(_app, new[] { "D", "E", "F", "G" }.Select(name => new PmTask { ProjectId = project, Name = name }).ToList(), false, _u))).ToList();
            // Four relations that make each of D, E, F and G Dependent on C, saved straight
            // through the repository.
            var relations = others
                .Select(x => new PmTaskRelation { Object1Key = x.Id, Object2Key = c.Id.ToString(), RelationTypeObj = RelationTypeEnums.Dependent });
            await _fixture.Call<ITaskRelationRepository, IEnumerable<PmTaskRelation>>(x => x.SaveAsync(_app, relations.ToList(), _u.UserId));

            // After E is deleted by code and D by id, C has 2 relations left (F and G). This shows
            // that deleting a task also removes its relations.
            await Tasks(x => x.DeleteAsync(_app, others[1].Code, false, _u));
            await Tasks(x => x.DeleteManyAsync(_app, new[] { others[0].Id }, false, _u));
            Assert.Equal(2, (await _fixture.Call<ITaskRelationRepository, IEnumerable<PmTaskRelation>>(x => x.GetByTaskAsync(_app, c.Id))).Count());
            // Deleting F and G by code through DeleteManyAsync removes the last relations, so C
            // ends with none.
            await Tasks(x => x.DeleteManyAsync(_app, new[] { others[2].Code, others[3].Code }, false, _u));

            Assert.Null(await Tasks(x => x.FindByCodeAsync(_app, others[1].Code, _u)));
            Assert.Equal(new[] { a.Id, b.Id, c.Id }.OrderBy(x => x), (await Tasks(x => x.ListByProjectAsync(_app, project))).Select(x => x.Id).OrderBy(x => x));
            Assert.Empty(await _fixture.Call<ITaskRelationRepository, IEnumerable<PmTaskRelation>>(x => x.GetByTaskAsync(_app, c.Id)));
        }

        [Fact]
        public async Task ExtendPropertiesArePatchedShownAndDeleted()
        {
            var (_, a, _, c) = await SaveTasks();

            await _fixture.Call<ITaskExtendPropertyRepository, PmTaskExtendProperty>(x => x.PatchUpdateAsync(_app,
                new PmTaskExtendPropertyPatchRequestModel { TaskId = c.Id, ExtendPropertiesObj = new() { ["color"] = "red" } }, _u.UserId));
            // The batch patch adds "size" to C and also patches A. The read below expects C to
            // hold both keys, so a later patch merges into the earlier "color" value instead of
            // replacing it.
            await _fixture.Call<ITaskExtendPropertyRepository, IEnumerable<PmTaskExtendProperty>>(x => x.PatchUpdateAsync(_app, new[]
            {
                new PmTaskExtendPropertyPatchRequestModel { TaskId = c.Id, ExtendPropertiesObj = new() { ["size"] = "L" } },
                new PmTaskExtendPropertyPatchRequestModel { TaskId = a.Id, ExtendPropertiesObj = new() { ["size"] = "S" } }
            }, _u.UserId));

            var properties = await _fixture.Call<ITaskExtendPropertyRepository, PmTaskExtendProperty>(x => x.GetTaskExtendPropertiesAsync(_app, c.Id));
            Assert.Equal(new Dictionary<string, string> { ["color"] = "red", ["size"] = "L" }, properties.ExtendPropertiesObj);
            // FindAsync and GetAllAsync both carry the properties on TaskExtendPropertiesModel,
            // and GetTasksExtendPropertiesAsync returns one row per task, 2 here.
            Assert.Equal("red", (await Tasks(x => x.FindAsync(_app, c.Id, _u))).TaskExtendPropertiesModel.ExtendPropertiesObj["color"]);
            var listed = await Tasks(x => x.GetAllAsync(_app, new TaskQueryModel { ListId = new List<Guid> { a.Id } }, _u));
            Assert.Equal("S", listed.Content.Single().TaskExtendPropertiesModel.ExtendPropertiesObj["size"]);
            Assert.Equal(2, (await _fixture.Call<ITaskExtendPropertyRepository, IEnumerable<PmTaskExtendProperty>>(x => x.GetTasksExtendPropertiesAsync(_app, new[] { a.Id, c.Id }))).Count());

            // Deleting by task id, alone or through DeleteManyAsync, removes the row. Afterwards
            // the repository returns null and the task's TaskExtendPropertiesModel is null.
            await _fixture.Call<ITaskExtendPropertyRepository, PmTaskExtendProperty>(x => x.DeleteAsync(_app, c.Id));
            Assert.Null(await _fixture.Call<ITaskExtendPropertyRepository, PmTaskExtendProperty>(x => x.GetTaskExtendPropertiesAsync(_app, c.Id)));
            await _fixture.Call<ITaskExtendPropertyRepository, IEnumerable<PmTaskExtendProperty>>(x => x.DeleteManyAsync(_app, new[] { a.Id }));
            Assert.Null((await Tasks(x => x.FindAsync(_app, a.Id, _u))).TaskExtendPropertiesModel);
        }
    }
}
