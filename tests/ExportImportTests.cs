/*
 * Exercises the project-template service end to end. Each test first builds a source project with
 * task A and its children B and C, relates a file to B through the file-management client, and
 * exports A to the template EXP. It then checks what the template holds, where tasks imported from
 * it land, and which lookups are refused. Every call goes through the shared fixture, so each one
 * runs in a DI scope of its own against the database shared by the "db" collection.
 */
using GALREVAN.FileManagementService.Client;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>Tasks exported to templates and imported back, with their files.</summary>
    [Collection("db")]
    public class ExportImportTests
    {
        private readonly PmFixture _fixture;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test passes its own application id
        /// to all calls. The template code EXP is looked up under this id.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _u = PmFixture.NewUser();
        /// <summary>
        /// In this class the id is only passed to AddFileRelations and compared with related-file
        /// ids. No file content is ever created for it.
        /// </summary>
        private readonly Guid _file = Guid.NewGuid();

        public ExportImportTests(PmFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Runs one call against IProjectTemplateService in a fresh scope and returns its result.
        /// </summary>
        private Task<T> Templates<T>(Func<IProjectTemplateService, Task<T>> call)
        {
            return _fixture.Call(call);
        }

        /// <summary>
        /// Returns the ids of the files related to objectId. Tests use it to see whether a relation
        /// was carried over to a copied task.
        /// </summary>
        private Task<IEnumerable<Guid>> Files(Guid objectId)
        {
            return _fixture.Call<IFileManagementClient, IEnumerable<Guid>>(async x => (await x.GetFilesByRelatedObject(_app, objectId, true)).Select(f => f.Id));
        }

        /// <summary>
        /// Saves a project that has only a code, as actor _u. The returned Id becomes the ProjectId
        /// of tasks and the import target.
        /// </summary>
        private Task<ProjectViewModel> SaveProject(string code)
        {
            return _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(_app, new PmProject { Code = code }, _u));
        }

        /// <summary>Task A with children B (with file F) and C; the template EXP exported from A.</summary>
        private async Task<(PmTask A, PmTask B, PmTask C, ProjectTemplate Exp)> Export()
        {
            var project = await SaveProject("SRC");
            // A gets an explicit Id before saving so that B and C can name it as ParentId. All
            // three tasks are then saved in one SaveAsync call.
            var a = new PmTask { Id = Guid.NewGuid(), ProjectId = project.Id, Name = "A" };
            var b = new PmTask { Id = Guid.NewGuid(), ProjectId = project.Id, ParentId = a.Id, Name = "B" };
            var c = new PmTask { Id = Guid.NewGuid(), ProjectId = project.Id, ParentId = a.Id, Name = "C" };
            await _fixture.Call<ITaskService, IEnumerable<TaskViewModel>>(x => x.SaveAsync(_app, new[] { a, b, c }, _u));
            // The relation to B is added after the tasks are saved and before the export, so the
            // export can see it.
            await _fixture.Call<IFileManagementClient>(x => x.AddFileRelations(_app, new List<FileObjectsRelation> { new() { FileId = _file, RelatedObjectId = b.Id } }));
            // The template passed in carries only a code and a name. The returned exp is kept so
            // later tests can target it by Id.
            var exp = await Templates(x => x.ExportTemplate(_app, a.Id, new ProjectTemplate { Code = "EXP", Name = "Export" }, _u));
            return (a, b, c, exp);
        }

        [Fact]
        public async Task ATaskAndItsChildrenAreExportedAsNewTasksWithTheirFiles()
        {
            var (a, b, c, exp) = await Export();

            var tasks = (await Templates(x => x.FindAsync(_app, "EXP"))).TasksObj;
            var root = tasks.Single(x => x.Name == "A");
            // The copy of A is the root, and every other template task points at it. The hierarchy
            // is rebuilt over the new ids.
            Assert.Null(root.ParentId);
            Assert.All(tasks.Where(x => x != root), x => Assert.Equal(root.Id, x.ParentId));
            // No template task reuses a source id, so the export writes copies rather than moving
            // the originals.
            Assert.Empty(tasks.Select(x => x.Id).Intersect(new[] { a.Id, b.Id, c.Id }));
            Assert.Contains(_file, await Files(tasks.Single(x => x.Name == "B").Id));

            // The source tasks still read back with their own ids and parent, so the export leaves
            // them in place.
            var readB = await _fixture.Call<ITaskService, TaskViewModel>(x => x.FindAsync(_app, b.Id, _u));
            Assert.Equal((b.Id, a.Id, "B"), (readB.Id, readB.ParentId.Value, readB.Name));
            Assert.Equal(a.Id, (await _fixture.Call<ITaskService, TaskViewModel>(x => x.FindAsync(_app, a.Id, _u))).Id);
        }

        [Fact]
        public async Task ATaskAloneOrItsChildrenAreExported()
        {
            var (a, _, _, exp) = await Export();

            var one = await Templates(x => x.ExportTaskTemplate(_app, a.Id, new ProjectTemplate { Code = "ONE" }, _u));
            var kids = await Templates(x => x.ExportChilrenToTemplate(_app, a.Id, new ProjectTemplate { Code = "KIDS" }, _u));

            Assert.Equal(new[] { "A" }, one.TasksObj.Select(x => x.Name));
            // The names are sorted because the order of the exported tasks is not asserted.
            Assert.Equal(new[] { "B", "C" }, kids.TasksObj.Select(x => x.Name).OrderBy(x => x));
            Assert.All(kids.TasksObj, x => Assert.Null(x.ParentId));
            // Only the Id of the existing EXP is passed. The result keeps EXP's code and name and
            // holds 1 task where it held 3 (A, B and C), so its tasks are replaced, not appended.
            var again = await Templates(x => x.ExportTaskTemplate(_app, a.Id, new ProjectTemplate { Id = exp.Id }, _u));
            Assert.Equal(("EXP", "Export", 1), (again.Code, again.Name, again.TasksObj.Count));
        }

        [Fact]
        public async Task ATemplateIsImportedIntoAProjectOrUnderATask()
        {
            await Export();
            var target = await SaveProject("DST");

            // The template is imported by code into a project that was saved empty.
            await Templates(x => x.ImportFromTemplate(_app, target.Id, new ImportTaskRequestModel { TemplateCode = "EXP" }, _u));

            var tasks = (await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, target.Id))).ToList();
            var root = tasks.Single(x => x.Name == "A");
            Assert.Null(root.ParentId);
            Assert.All(tasks.Where(x => x != root), x => Assert.Equal(root.Id, x.ParentId));
            // Each imported task gets a code made of the project code and a four-digit number,
            // DST-0001 to DST-0003. The codes are sorted because list order is not asserted.
            Assert.Equal(new[] { "DST-0001", "DST-0002", "DST-0003" }, tasks.Select(x => x.Code).OrderBy(x => x));
            Assert.Contains(_file, await Files(tasks.Single(x => x.Name == "B").Id));

            // The same parameter that took a project id now takes the task id root.Id, and the
            // imported A is placed under that task.
            var imported = await Templates(x => x.ImportFromTemplate(_app, root.Id, new ImportTaskRequestModel { TemplateCode = "EXP" }, _u));
            Assert.Equal(root.Id, imported.Single(x => x.Name == "A").ParentId);
        }

        [Fact]
        public async Task AnUnknownTemplateOrParentIsRefused()
        {
            var (_, _, _, exp) = await Export();

            // An unknown template id is refused with NotFoundException and the message
            // CannotFindProjectTemplate.
            var template = await Assert.ThrowsAsync<NotFoundException>(() =>
                Templates(x => x.ImportFromTemplate(_app, Guid.NewGuid(), new ImportTaskRequestModel { TemplateId = Guid.NewGuid() }, _u)));
            Assert.Equal("CannotFindProjectTemplate", template.Message);
            // With a real template but an unknown target id, the refusal is TaskNotFound rather
            // than a template error.
            var parent = await Assert.ThrowsAsync<NotFoundException>(() =>
                Templates(x => x.ImportFromTemplate(_app, Guid.NewGuid(), new ImportTaskRequestModel { TemplateId = exp.Id }, _u)));
            Assert.Equal("TaskNotFound", parent.Message);
        }
    }
}
