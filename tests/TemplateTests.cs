/*
 * Exercises project templates: saving, finding and searching them, their tree numbering, unique
 * codes, cloning and deleting, and making a project from one. SaveT1 builds the template most
 * tests use, a root task R and a child C whose dates are set against TemplateStart. The project
 * tests then check that each task keeps its day offset from the template start once placed on the
 * project's own start. The small Save, Find and List helpers go through IProjectTemplateService,
 * and view models come from ITemplateModelFactory.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>Templates, and projects made from a template.</summary>
    [Collection("db")]
    public class TemplateTests
    {
        /// <summary>
        /// Fixed start of the template. SaveT1 sets task dates relative to it, and only those day
        /// offsets matter to the project tests.
        /// </summary>
        private static readonly DateTime TemplateStart = new(2026, 1, 1);
        private readonly PmFixture _fixture;
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _u = PmFixture.NewUser();

        public TemplateTests(PmFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Saves a template in this test's application on behalf of the test user.
        /// </summary>
        private Task<ProjectTemplate> Save(ProjectTemplate template)
        {
            return _fixture.Call<IProjectTemplateService, ProjectTemplate>(x => x.SaveAsync(_app, template, _u));
        }

        private Task<ProjectTemplate> Find(Guid templateId)
        {
            return _fixture.Call<IProjectTemplateService, ProjectTemplate>(x => x.FindAsync(_app, templateId));
        }

        /// <summary>
        /// Lists templates in this test's application; filters, paging and sort come from q.
        /// </summary>
        private Task<Pagination<ProjectTemplate>> List(TemplateQueryModel q)
        {
            return _fixture.Call<IProjectTemplateService, Pagination<ProjectTemplate>>(x => x.GetAllAsync(_app, q));
        }

        /// <summary>T1: a root task R and its child C, R starting a day after the template.</summary>
        private Task<ProjectTemplate> SaveT1()
        {
            // R starts one day after the template start and C starts on it. The preset Ids let C
            // name R as its parent inside the same list.
            var root = new PmTask { Id = Guid.NewGuid(), Name = "R", FromDate = TemplateStart.AddDays(1), EstimateTime = 2 };
            var child = new PmTask { Id = Guid.NewGuid(), Name = "C", ParentId = root.Id, FromDate = TemplateStart, EstimateTime = 1 };
            // EstimateTime 10, High priority and the manager list are the values a project made
            // from T1 is expected to inherit.
            return Save(new ProjectTemplate
            {
                Code = "T1", Name = "Template one", FromDate = TemplateStart, EstimateTime = 10, PriorityObj = PmPriorityEnums.High,
                ManagementObj = new List<string> { "template-manager" }, TasksObj = new List<PmTask> { root, child }
            });
        }

        [Fact]
        public async Task ASavedTemplateIsFoundListedAndShownWithItsTasks()
        {
            var t1 = await SaveT1();
            // A sub-template under T1, used by the parent filter and the paging checks.
            await Save(new ProjectTemplate { Code = "T1-SUB", Name = "Sub template", ParentId = t1.Id });

            Assert.Equal(new[] { "R", "C" }, t1.TasksObj.Select(x => x.Name));
            // Looking up T1's id under a new application id gives null, while a lookup by code in
            // the right application returns both tasks.
            Assert.Null(await _fixture.Call<IProjectTemplateService, ProjectTemplate>(x => x.FindAsync(Guid.NewGuid(), t1.Id)));
            Assert.Equal(2, (await _fixture.Call<IProjectTemplateService, ProjectTemplate>(x => x.FindAsync(_app, "T1"))).TasksObj.Count);
            var view = await _fixture.Call<ITemplateModelFactory, TemplateViewModel>(x => x.Create(t1));
            Assert.Equal(new[] { "R", "C" }, view.TemplateContentObj.Select(x => x.Name));

            // FullTextSearch "one" matches only T1, through its name "Template one".
            // ListTextSearch "Sub" and the ParentId filter each return only the sub-template.
            Assert.Equal(new[] { "T1" }, (await List(new TemplateQueryModel { FullTextSearch = "one" })).Content.Select(x => x.Code));
            Assert.Equal(new[] { "T1-SUB" }, (await List(new TemplateQueryModel { ListTextSearch = new List<string> { "Sub" } })).Content.Select(x => x.Code));
            Assert.Equal(new[] { "T1-SUB" }, (await List(new TemplateQueryModel { ParentId = t1.Id })).Content.Select(x => x.Code));
            // "-Code" sorts by code descending, so T1-SUB comes before T1 and fills the single-row
            // page, while TotalRecords still counts 2.
            var page = await List(new TemplateQueryModel { PageSize = 1, Sort = "-Code" });
            Assert.Equal(2, page.TotalRecords);
            Assert.Equal(new[] { "T1-SUB" }, page.Content.Select(x => x.Code));
        }

        [Fact]
        public async Task TemplatesAreNumberedAsATree()
        {
            var t1 = await SaveT1();
            await Save(new ProjectTemplate { Code = "T1-SUB", ParentId = t1.Id });

            // The list is read right after the saves without polling, and the child's left/right
            // range must lie inside its parent's range.
            var numbered = (await List(new TemplateQueryModel())).Content;
            var parent = numbered.Single(x => x.Code == "T1");
            var child = numbered.Single(x => x.Code == "T1-SUB");
            Assert.True(parent.c_left < child.c_left && child.c_right < parent.c_right);
        }

        [Fact]
        public async Task AnotherTemplateWithTheSameCodeIsRefused()
        {
            await SaveT1();

            // A second template with an existing code in the same application raises
            // ArgumentException with the message "ProjectTemplateCodeExist".
            var error = await Assert.ThrowsAsync<ArgumentException>(() => Save(new ProjectTemplate { Code = "T1" }));
            Assert.Equal("ProjectTemplateCodeExist", error.Message);
        }

        [Fact]
        public async Task TemplatesAreClonedAndDeleted()
        {
            var t1 = await SaveT1();

            // Cloning under code T2 copies R and C. The original keeps its code and the same task
            // ids.
            var t2 = await _fixture.Call<IProjectTemplateService, ProjectTemplate>(x => x.CloneAsync(_app, t1.Id, new TaskTemplateRequestModel { Code = "T2" }, _u));
            Assert.Equal(new[] { "R", "C" }, (await Find(t2.Id)).TasksObj.Select(x => x.Name));
            var original = await Find(t1.Id);
            Assert.Equal("T1", original.Code);
            Assert.Equal(t1.TasksObj.Select(x => x.Id), original.TasksObj.Select(x => x.Id));
            // Cloning an unknown template id raises NotFoundException with the message
            // "CannotFindProjectTemplate".
            var unknown = await Assert.ThrowsAsync<NotFoundException>(() =>
                _fixture.Call<IProjectTemplateService, ProjectTemplate>(x => x.CloneAsync(_app, Guid.NewGuid(), new TaskTemplateRequestModel { Code = "T4" }, _u)));
            Assert.Equal("CannotFindProjectTemplate", unknown.Message);

            // T2 is deleted alone, then T1 and T3 together, which leaves no templates in the
            // application.
            var t3 = await Save(new ProjectTemplate { Code = "T3" });
            await _fixture.Call<IProjectTemplateService, ProjectTemplate>(x => x.DeleteAsync(_app, t2.Id));
            await _fixture.Call<IProjectTemplateService, List<ProjectTemplate>>(x => x.DeleteManyAsync(_app, new[] { t1.Id, t3.Id }));
            Assert.Null(await Find(t2.Id));
            Assert.Null(await Find(t1.Id));
            Assert.Equal(0, (await List(new TemplateQueryModel())).TotalRecords);
        }

        [Fact]
        public async Task AProjectFromATemplateTakesItsUsersDatesAndTasks()
        {
            var t1 = await SaveT1();
            var start = new DateTime(2026, 3, 1);

            // Saving a project with ProjectTemplateId and FromDate fills in the project's users,
            // dates, priority and tasks from the template.
            var project = await _fixture.Call<IProjectService, ProjectViewModel>(x =>
                x.SaveAsync(_app, new PmProject { Code = "PT", ProjectTemplateId = t1.Id, FromDate = start }, _u));

            // The template's managers come first, followed by the saving user's id.
            Assert.Equal(new[] { "template-manager", _u.UserId.ToString() }, project.ManagementObj);
            // ToDate is start plus the template's EstimateTime: start + 10 days.
            Assert.Equal(start.AddDays(10), project.ToDate);
            Assert.Equal(PmPriorityEnums.High, project.PriorityObj);
            var tasks = (await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, project.Id))).ToList();
            var root = tasks.Single(x => x.Name == "R");
            var child = tasks.Single(x => x.Name == "C");
            // Tasks are copied with new ids, while C still points to the copy of R as its parent.
            Assert.Empty(tasks.Select(x => x.Id).Intersect(t1.TasksObj.Select(x => x.Id)));
            Assert.Equal(root.Id, child.ParentId);
            // Each task keeps its offset from the template start. R starts at start + 1 and ends
            // at start + 3, that is 1 + EstimateTime 2. C, offset 0, starts on the project start.
            Assert.Equal(start.AddDays(1), root.FromDate);
            Assert.Equal(start.AddDays(3), root.ToDate);
            Assert.Equal(start, child.FromDate);
            // Copied tasks take codes from the project code PT.
            Assert.Equal(new[] { "PT-0001", "PT-0002" }, tasks.Select(x => x.Code).OrderBy(x => x));
        }

        [Fact]
        public async Task ProjectsSavedTogetherGetTheTemplatesTasksOnce()
        {
            var t1 = await SaveT1();

            // Saving one project through the batch overload creates the template's 2 tasks.
            var project = (await _fixture.Call<IProjectService, IEnumerable<ProjectViewModel>>(x =>
                x.SaveAsync(_app, new[] { new PmProject { Code = "BATCH", ProjectTemplateId = t1.Id } }, _u))).Single();
            var tasks = (await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, project.Id))).Select(x => x.Id).OrderBy(x => x).ToList();
            Assert.Equal(2, tasks.Count);

            // Saving the same project again, with the same Id and template, leaves exactly the
            // same task ids instead of adding copies.
            await _fixture.Call<IProjectService, IEnumerable<ProjectViewModel>>(x =>
                x.SaveAsync(_app, new[] { new PmProject { Id = project.Id, Code = "BATCH", Name = "Renamed", ProjectTemplateId = t1.Id } }, _u));
            var kept = await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, project.Id));
            Assert.Equal(tasks, kept.Select(x => x.Id).OrderBy(x => x));
        }

        [Fact]
        public async Task GeneratingFromATemplateReplacesTheProjectsTasks()
        {
            var t1 = await SaveT1();
            var project = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(_app, new PmProject { Code = "TREE", ProjectTemplateId = t1.Id }, _u));
            var before = (await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, project.Id))).ToList();
            var root = before.Single(x => x.Name == "R");
            // Waits until the tree shows R with C below it (2 entries) before the tasks are
            // generated again.
            await PmFixture.Eventually(async () =>
                (await _fixture.Call<ITaskService, IEnumerable<TaskViewModel>>(x => x.GetDescendantsAsync(_app, root.Id, _u)))?.Count() == 2);

            // Generating from the template replaces the project's tasks: the names stay R and C,
            // but none of the earlier ids remain.
            await _fixture.Call<IProjectService, IEnumerable<TaskViewModel>>(x => x.GenerateTaskProjectByTemplateAsync(_app, t1.Id, project.Id, _u));

            var tasks = await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, project.Id));
            Assert.Equal(new[] { "C", "R" }, tasks.Select(x => x.Name).OrderBy(x => x));
            Assert.Empty(tasks.Select(x => x.Id).Intersect(before.Select(x => x.Id)));
            // An unknown template id raises NotFoundException with the message
            // "CannotFindProjectTemplate".
            var error = await Assert.ThrowsAsync<NotFoundException>(() =>
                _fixture.Call<IProjectService, IEnumerable<TaskViewModel>>(x => x.GenerateTaskProjectByTemplateAsync(_app, Guid.NewGuid(), project.Id, _u)));
            Assert.Equal("CannotFindProjectTemplate", error.Message);
        }
    }
}
