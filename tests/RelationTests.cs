/*
 * Exercises how the task service links tasks: subtasks under a parent, typed relations read from
 * either end, relations replaced by a save, and links from tasks to an object outside this module.
 * Each test builds its own tasks through SaveTasks, which first saves a fresh project under the
 * instance's application id. Every service call goes through the fixture's Call helper. RelatedOf
 * reads a task back with its relations and picks one entry out by the related task's id, so a
 * missing or doubled relation fails the test.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>Subtasks, task relations, and links to outside objects.</summary>
    [Collection("db")]
    public class RelationTests
    {
        private readonly PmFixture _fixture;
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test writes into its own
        /// application id and does not see rows from other tests in the shared database.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _u = PmFixture.NewUser();

        public RelationTests(PmFixture fixture)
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

        /// <summary>
        /// Saves one project coded REL, then saves one task per name in a single batch call; tests
        /// index the returned list in the order the names were given.
        /// </summary>
        private async Task<List<TaskViewModel>> SaveTasks(params string[] names)
        {
            var project = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(_app, new PmProject { Code = "REL" }, _u));
            return (await Tasks(x => x.SaveAsync(_app, names.Select(name => new PmTask { ProjectId = project.Id, Name = name }).ToList(), _u))).ToList();
        }

        /// <summary>
        /// Reads the task through the FindAsync overload that takes a flag (true here) and then
        /// searches its RelatedTasks. Single throws on zero or several matches, so the assert also
        /// proves there is exactly one relation to relatedId.
        /// </summary>
        private async Task<RelatedTaskModel> RelatedOf(Guid taskId, Guid relatedId)
        {
            var task = await Tasks(x => x.FindAsync(_app, taskId, true, _u));
            return task.RelatedTasks.Single(x => x.RelationTaskId == relatedId);
        }

        [Fact]
        public async Task ASubtaskIsSavedUnderItsParentWithATaskRelation()
        {
            var a = (await SaveTasks("A"))[0];

            // A second subtask is added so that, once S is deleted, the parent still has one
            // relation and the test can check that exactly S's relation went away.
            var s = await Tasks(x => x.SaveSubTaskAsync(_app, a.Id, new PmTask { ProjectId = a.ProjectId, Name = "S" }, _u));
            var s2 = await Tasks(x => x.SaveSubTaskAsync(_app, a.Id, new PmTask { ProjectId = a.ProjectId, Name = "S2" }, _u));

            Assert.Equal(a.Id, s.ParentId);
            var related = await RelatedOf(a.Id, s.Id);
            Assert.Equal(RelationTypeEnums.Task, related.RelationType);
            Assert.Equal("S", related.Task.Name);

            // Deleting the subtask drops its relation from the parent, leaving only S2 in
            // RelatedTasks.
            await Tasks(x => x.DeleteAsync(_app, s.Id, _u));
            Assert.Equal(new Guid?[] { s2.Id }, (await Tasks(x => x.FindAsync(_app, a.Id, true, _u))).RelatedTasks.Select(x => x.RelationTaskId));
        }

        [Fact]
        public async Task EachRelationIsShownFromTheViewedTasksSide()
        {
            var tasks = await SaveTasks("A", "C", "D", "E");
            var (a, c, d, e) = (tasks[0], tasks[1], tasks[2], tasks[3]);

            // One patch on A sets three relation kinds. The asserts below read each pair from both
            // ends and expect the mirrored kind on the other task: Dependent pairs with
            // PreDependent, ClaimFrom with ClaimTo, and IssueTo with IssueFrom.
            await Tasks(x => x.PatchUpdateAsync(_app, new TaskPatchRequestModel
            {
                Id = a.Id,
                RelatedTasks = new List<RelatedTaskModel>
                {
                    new() { RelationType = RelationTypeEnums.Dependent, RelationTaskId = c.Id },
                    new() { RelationType = RelationTypeEnums.ClaimFrom, RelationTaskId = d.Id },
                    new() { RelationType = RelationTypeEnums.IssueTo, RelationTaskId = e.Id }
                }
            }, _u));

            Assert.Equal(RelationTypeEnums.Dependent, (await RelatedOf(a.Id, c.Id)).RelationType);
            Assert.Equal(RelationTypeEnums.PreDependent, (await RelatedOf(c.Id, a.Id)).RelationType);
            Assert.Equal(RelationTypeEnums.ClaimFrom, (await RelatedOf(a.Id, d.Id)).RelationType);
            Assert.Equal(RelationTypeEnums.ClaimTo, (await RelatedOf(d.Id, a.Id)).RelationType);
            Assert.Equal(RelationTypeEnums.IssueTo, (await RelatedOf(a.Id, e.Id)).RelationType);
            Assert.Equal(RelationTypeEnums.IssueFrom, (await RelatedOf(e.Id, a.Id)).RelationType);
        }

        [Fact]
        public async Task SavingATaskWithRelationsReplacesItsRelations()
        {
            var tasks = await SaveTasks("A", "C");
            var (a, c) = (tasks[0], tasks[1]);
            // A first gets a PreDependent link to C, so the later save can be checked to remove
            // it.
            await Tasks(x => x.PatchUpdateAsync(_app, new TaskPatchRequestModel
            {
                Id = a.Id,
                RelatedTasks = new List<RelatedTaskModel> { new() { RelationType = RelationTypeEnums.PreDependent, RelationTaskId = c.Id } }
            }, _u));

            // The raw PmTask is read from the repository because the SaveAsync overload that takes
            // relations works on the entity rather than a view model.
            var stored = await _fixture.Call<ITaskRepository, PmTask>(x => x.FindAsync(_app, a.Id));
            // Saving with a relation array replaces A's task relations with this one requirement
            // link. Object2Key "REQ-7" and Object2Name " Login" come back joined as the name
            // "REQ-7 Login".
            var saved = await Tasks(x => x.SaveAsync(_app, stored, new[]
            {
                new PmTaskRelation { Object1Key = a.Id, Object2Key = "REQ-7", Object2Name = " Login", RelationTypeObj = RelationTypeEnums.Requirement }
            }, _u));

            var requirement = Assert.Single(saved.RelatedTasks);
            Assert.Equal(RelationTypeEnums.Requirement, requirement.RelationType);
            Assert.Equal("REQ-7 Login", requirement.Name);
            // The replaced PreDependent link is gone from C's side as well.
            Assert.Empty((await Tasks(x => x.FindAsync(_app, c.Id, true, _u))).RelatedTasks);
        }

        [Fact]
        public async Task ARelationReadByIdStaysInItsApplicationAndIsSavedAgain()
        {
            var tasks = await SaveTasks("A", "C");
            var (a, c) = (tasks[0], tasks[1]);
            // A fixed relation id, so the second save below sends a relation with the same key as
            // the first.
            var relationId = Guid.NewGuid();
            // The local function builds new objects on each call, so both saves pass separate
            // instances that carry the same Id.
            PmTaskRelation[] Relations() => new[] { new PmTaskRelation { Id = relationId, Object1Key = a.Id, Object2Key = c.Id.ToString(), RelationTypeObj = RelationTypeEnums.Dependent } };
            var stored = await _fixture.Call<ITaskRepository, PmTask>(x => x.FindAsync(_app, a.Id));
            await Tasks(x => x.SaveAsync(_app, stored, Relations(), _u));

            // The relation is found by id under its own application, and the same id under a new
            // application id gives null.
            Assert.NotNull(await _fixture.Call<ITaskRelationRepository, PmTaskRelation>(x => x.FindAsync(_app, relationId)));
            Assert.Null(await _fixture.Call<ITaskRelationRepository, PmTaskRelation>(x => x.FindAsync(Guid.NewGuid(), relationId)));

            // Saving the same relation a second time leaves a single Dependent relation, not two.
            var saved = await Tasks(x => x.SaveAsync(_app, stored, Relations(), _u));
            Assert.Equal(RelationTypeEnums.Dependent, Assert.Single(saved.RelatedTasks).RelationType);
        }

        [Fact]
        public async Task TasksAreLinkedToAnOutsideObjectAndUnlinked()
        {
            var tasks = await SaveTasks("A", "C");
            var (a, c) = (tasks[0], tasks[1]);
            // Id of the outside object that both tasks are linked to.
            var contract = Guid.NewGuid();

            var linked = await Tasks(x => x.LinkTaskExternal(_app, new TaskExternalLinkModel
            {
                ListTaskId = new[] { a.Id, c.Id }, ObjectId = contract, ObjectType = "Contract", ObjectAction = "Sign"
            }, _u));

            Assert.Equal(2, linked.Count());
            // Both lists are sorted before comparing, because the order of the linked tasks is not
            // part of the check.
            Assert.Equal(new[] { a.Id, c.Id }.OrderBy(x => x), (await Tasks(x => x.GetListTaskLinkByObjectId(_app, contract))).Content.Select(x => x.Id).OrderBy(x => x));
            // Lookup by object id, type and action accepts either linked task. An action nothing
            // was linked with ("Pay") gives null.
            var byRef = await Tasks(x => x.GetByRef(_app, contract, "Contract", "Sign"));
            Assert.Contains(byRef.Id, new[] { a.Id, c.Id });
            Assert.Null(await Tasks(x => x.GetByRef(_app, contract, "Contract", "Pay")));

            // Unlinking A clears ObjectAction both on the returned task and on the stored task,
            // while C stays linked. An unknown task id raises NotFoundException with the message
            // "TaskNotFound".
            Assert.Null((await Tasks(x => x.UnlinkTaskExternal(_app, a.Id, _u))).ObjectAction);
            Assert.Null((await Tasks(x => x.FindAsync(_app, a.Id, _u))).ObjectAction);
            Assert.Equal(new[] { c.Id }, (await Tasks(x => x.GetListTaskLinkByObjectId(_app, contract))).Content.Select(x => x.Id));
            var error = await Assert.ThrowsAsync<NotFoundException>(() => Tasks(x => x.UnlinkTaskExternal(_app, Guid.NewGuid(), _u)));
            Assert.Equal("TaskNotFound", error.Message);

            // Marking done by ObjectId and ObjectAction reaches only C, because A was unlinked
            // above. A keeps EditingStatus until it is marked by id in ListTaskId.
            await Tasks(x => x.MarkTaskDone(_app, new TaskExternalLinkModel { ObjectId = contract, ObjectAction = "Sign" }, _u));
            Assert.Equal(PmStatusEnums.Done, (await Tasks(x => x.FindAsync(_app, c.Id, _u))).StatusObj);
            Assert.Equal(PmStatusEnums.EditingStatus, (await Tasks(x => x.FindAsync(_app, a.Id, _u))).StatusObj);
            await Tasks(x => x.MarkTaskDone(_app, new TaskExternalLinkModel { ListTaskId = new[] { a.Id } }, _u));
            Assert.Equal(PmStatusEnums.Done, (await Tasks(x => x.FindAsync(_app, a.Id, _u))).StatusObj);
        }
    }
}
