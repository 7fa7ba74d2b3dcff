/*
 * Drives IProjectService and IProjectRepository through the fixture. It covers saving and reading,
 * code uniqueness, what a stranger may do, paged, sorted and metadata-filtered lists, the
 * parent-child tree, deletion rules, and cloning with tasks. SaveTree is the shared setup. The
 * tree is numbered by a background job, so it polls GetDescendants with Eventually until the
 * expected count appears before going on.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>Projects saved, read, listed, ordered as a tree, deleted and cloned.</summary>
    [Collection("db")]
    public class ProjectTests
    {
        private readonly PmFixture _fixture;
        /// <summary>
        /// Lists assert exact totals, which rely on each test having its own application id.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        /// <summary>
        /// This default actor has no roles, so access comes only from being owner or manager.
        /// </summary>
        private readonly RequestUser _u = PmFixture.NewUser();

        public ProjectTests(PmFixture fixture)
        {
            _fixture = fixture;
        }

        private Task<ProjectViewModel> Save(PmProject project, RequestUser actor)
        {
            return _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(_app, project, actor));
        }

        private Task<Pagination<ProjectViewModel>> List(ProjectQueryModel q, RequestUser actor)
        {
            return _fixture.Call<IProjectService, Pagination<ProjectViewModel>>(x => x.GetAllAsync(_app, q, actor));
        }

        private Task<IEnumerable<PmProject>> Descendants(Guid projectId)
        {
            return _fixture.Call<IProjectRepository, IEnumerable<PmProject>>(x => x.GetDescendants(_app, projectId));
        }

        /// <summary>P1 (Alpha, seen by viewer W) and its child P1-A (Beta), once ProjectReorder has numbered them.</summary>
        private async Task<(ProjectViewModel P1, ProjectViewModel P1A)> SaveTree(RequestUser viewer = null)
        {
            // P1 carries an ObjectId for lookup, the metadata Customer=ACME for filtering, and the
            // viewer in ViewerObj when one is given.
            var p1 = await Save(new PmProject
            {
                Code = "P1", Name = "Alpha", ObjectId = Guid.NewGuid(), ViewerObj = viewer == null ? null : new List<string> { viewer.UserId.ToString() },
                MetadataContentObjs = new List<MetadataContentItem> { new() { FieldName = "Customer", Value = "ACME" } }
            }, _u);
            // Waiting until P1 alone is numbered keeps the child's save from racing the parent's
            // reorder.
            await PmFixture.Eventually(async () => (await Descendants(p1.Id))?.Count() == 1);
            var p1a = await Save(new PmProject
            {
                Code = "P1-A", Name = "Beta", ParentId = p1.Id,
                MetadataContentObjs = new List<MetadataContentItem> { new() { FieldName = "Customer", Value = "Other" } }
            }, _u);
            // A count of 2 means the child has been numbered into P1's tree.
            await PmFixture.Eventually(async () => (await Descendants(p1.Id)).Count() == 2);
            return (p1, p1a);
        }

        [Fact]
        public async Task SavedProjectsAreFoundWithTheirOwnersAndInheritedAcl()
        {
            var viewer = PmFixture.NewUser();
            var (p1, p1a) = await SaveTree(viewer);

            // The saver becomes both owner and manager of both projects, though neither list was
            // set.
            var owner = new List<string> { _u.UserId.ToString() };
            foreach (var project in new[] { p1, p1a })
            {
                Assert.Equal(owner, project.OwnerObj);
                Assert.Equal(owner, project.ManagementObj);
            }
            var found = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.FindAsync(_app, p1.Id, _u));
            Assert.Equal("P1", found.Code);
            Assert.True(found.AllowToModify);
            Assert.Equal(p1a.Id, (await _fixture.Call<IProjectService, ProjectViewModel>(x => x.FindByCodeAsync(_app, "P1-A", _u))).Id);
            var byObject = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.FindAsyncByObjectId(_app, p1.ObjectId.Value, _u));
            Assert.Equal(p1.Id, byObject.Id);

            // The viewer was given only on P1 yet appears in the child's ACL, and can list both
            // projects sorted by Code.
            Assert.Contains(viewer.UserId.ToString(), p1a.ACLObject);
            Assert.Equal(new[] { "P1", "P1-A" }, (await List(new ProjectQueryModel { Sort = "Code" }, viewer)).Content.Select(x => x.Code));
        }

        [Fact]
        public async Task ACompletedProjectGetsAFinishDate()
        {
            // Saving with Completed status and no FinishDate fills in a FinishDate.
            var project = await Save(new PmProject { Code = "DONE", StatusObj = PmStatusEnums.Completed }, _u);

            Assert.NotNull(project.FinishDate);
        }

        [Fact]
        public async Task ASaveOfSomeFieldsKeepsThePriority()
        {
            var project = await Save(new PmProject { Code = "PRI", Name = "Alpha", PriorityObj = PmPriorityEnums.High }, _u);

            await Save(new PmProject { Id = project.Id, Name = "Renamed" }, _u);

            var read = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.FindAsync(_app, project.Id, _u));
            Assert.Equal(("PRI", "Renamed", PmPriorityEnums.High), (read.Code, read.Name, read.PriorityObj));
        }

        [Fact]
        public async Task AnotherProjectWithTheSameCodeIsRefused()
        {
            await Save(new PmProject { Code = "P1" }, _u);

            // A single save and a bulk save of a duplicate code both fail with ExistException and
            // the message ProjectCodeExist.
            var error = await Assert.ThrowsAsync<ExistException>(() => Save(new PmProject { Code = "P1" }, _u));
            Assert.Equal("ProjectCodeExist", error.Message);
            var errors = await Assert.ThrowsAsync<ExistException>(() =>
                _fixture.Call<IProjectService, IEnumerable<ProjectViewModel>>(x => x.SaveAsync(_app, new[] { new PmProject { Code = "P1" } }, _u)));
            Assert.Equal("ProjectCodeExist", errors.Message);
        }

        [Fact]
        public async Task AStrangerCanNeitherChangeNorListTheProjects()
        {
            var (p1, _) = await SaveTree();
            var stranger = PmFixture.NewUser("nobody");

            // The stored entity is loaded and renamed so that only the actor differs. A stranger's
            // save fails with DoNotAllowToModify, and their list is empty while the owner sees 2.
            var stored = await _fixture.Call<IProjectRepository, PmProject>(x => x.FindAsync(_app, p1.Id, true));
            stored.Name = "Changed";
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Save(stored, stranger));
            Assert.Equal("DoNotAllowToModify", error.Message);
            Assert.Equal(0, (await List(new ProjectQueryModel(), stranger)).TotalRecords);
            Assert.Equal(2, (await List(new ProjectQueryModel(), _u)).TotalRecords);
        }

        [Fact]
        public async Task ListsArePagedSortedAndFilteredByMetadata()
        {
            var (p1, _) = await SaveTree();

            // With one row per page, page 2 holds the second name, Beta, so CurrentPage counts
            // from 1. A leading minus sorts descending.
            var page = await List(new ProjectQueryModel { PageSize = 1, CurrentPage = 2, Sort = "Name" }, _u);
            Assert.Equal(2, page.TotalRecords);
            Assert.Equal(new[] { "Beta" }, page.Content.Select(x => x.Name));
            Assert.Equal(new[] { "Alpha", "Beta" }, (await List(new ProjectQueryModel { Sort = "Name" }, _u)).Content.Select(x => x.Name));
            Assert.Equal(new[] { "Beta", "Alpha" }, (await List(new ProjectQueryModel { Sort = "-Name" }, _u)).Content.Select(x => x.Name));

            // The metadata filter needs the pair Customer and ACME inside MetadataContent. The
            // child holds Customer=Other, so only P1 matches.
            var acme = await List(new ProjectQueryModel
            {
                MetaDataQueries = new List<MetadataQueryItem> { new() { FieldName = "Customer", Value = "ACME" } }
            }, _u);
            Assert.Equal(new[] { p1.Id }, acme.Content.Select(x => x.Id));
        }

        [Fact]
        public async Task TheTreeIsNumberedAndOnlyProjectsWithoutChildrenAreDeleted()
        {
            var (p1, p1a) = await SaveTree();

            // Descendants of P1 and ancestors of P1-A each include the project itself. Ids are
            // sorted because order is not asserted.
            Assert.Equal(new[] { p1.Id, p1a.Id }.OrderBy(x => x), (await Descendants(p1.Id)).Select(x => x.Id).OrderBy(x => x));
            var ancestors = await _fixture.Call<IProjectRepository, IEnumerable<PmProject>>(x => x.GetAncestors(_app, p1a.Id));
            Assert.Equal(new[] { p1.Id, p1a.Id }.OrderBy(x => x), ancestors.Select(x => x.Id).OrderBy(x => x));

            // A project that has a child is refused with ProjectContainsChildren, whether deleted
            // by id or by code.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _fixture.Call<IProjectService, PmProject>(x => x.DeleteAsync(_app, p1.Id, _u)));
            Assert.Equal("ProjectContainsChildren", error.Message);
            var byCode = await Assert.ThrowsAsync<InvalidOperationException>(() => _fixture.Call<IProjectService, PmProject>(x => x.DeleteAsync(_app, "P1", _u)));
            Assert.Equal("ProjectContainsChildren", byCode.Message);

            // The leaf can be deleted, after which FindAsync returns null and only P1 is listed.
            await _fixture.Call<IProjectService, PmProject>(x => x.DeleteAsync(_app, p1a.Id, _u));
            Assert.Null(await _fixture.Call<IProjectService, ProjectViewModel>(x => x.FindAsync(_app, p1a.Id, _u)));
            Assert.Equal(new[] { "P1" }, (await List(new ProjectQueryModel(), _u)).Content.Select(x => x.Code));
        }

        [Fact]
        public async Task ProjectsAreDeletedByCodeAndMany()
        {
            var ids = new List<Guid>();
            foreach (var code in new[] { "D1", "D2", "D3", "D4", "KEEP" })
            {
                // Saved without a background reorder, which would renumber the projects while a delete checks them.
                ids.Add((await _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(_app, new PmProject { Code = code }, false, _u))).Id);
            }

            // Three delete forms are used: by code (D1), many by id (ids[1] is D2), and many by
            // code (D3 and D4). Only KEEP remains.
            await _fixture.Call<IProjectService, PmProject>(x => x.DeleteAsync(_app, "D1", _u));
            await _fixture.Call<IProjectService, List<PmProject>>(x => x.DeleteManyAsync(_app, new[] { ids[1] }, _u));
            await _fixture.Call<IProjectService, List<PmProject>>(x => x.DeleteManyAsync(_app, new[] { "D3", "D4" }, _u));

            Assert.Equal(new[] { "KEEP" }, (await List(new ProjectQueryModel(), _u)).Content.Select(x => x.Code));
            Assert.Null(await _fixture.Call<IProjectService, ProjectViewModel>(x => x.FindAsync(_app, ids[1], _u)));
        }

        [Fact]
        public async Task ACloneGetsCopiesOfTheTasksInEditingStatus()
        {
            var p1 = await Save(new PmProject { Code = "P1", StatusObj = PmStatusEnums.Done }, _u);
            // Root is Done and has an explicit Id so that Child can name it as parent before both
            // are saved in one call.
            var root = new PmTask { Id = Guid.NewGuid(), ProjectId = p1.Id, Name = "Root", StatusObj = PmStatusEnums.Done };
            var child = new PmTask { ProjectId = p1.Id, ParentId = root.Id, Name = "Child" };
            await _fixture.Call<ITaskService, IEnumerable<TaskViewModel>>(x => x.SaveAsync(_app, new[] { root, child }, _u));
            var sourceIds = (await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, p1.Id))).Select(x => x.Id).OrderBy(x => x).ToList();

            // The clone takes a new code, P2. Although the source project and Root are Done, the
            // clone and every copy are in EditingStatus.
            var p2 = await _fixture.Call<IProjectService, PmProject>(x => x.CloneAsync(_app, p1.Id, "P2", _u));

            Assert.Equal("P2", p2.Code);
            Assert.Equal(PmStatusEnums.EditingStatus, p2.StatusObj);
            var copies = (await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, p2.Id))).ToList();
            Assert.Equal(2, copies.Count);
            Assert.All(copies, x => Assert.Equal(PmStatusEnums.EditingStatus, x.StatusObj));
            // The copies have new ids, Child's parent is remapped to the copy of Root, and their
            // codes start with P2-.
            Assert.Empty(copies.Select(x => x.Id).Intersect(sourceIds));
            Assert.Equal(copies.Single(x => x.Name == "Root").Id, copies.Single(x => x.Name == "Child").ParentId);
            Assert.All(copies, x => Assert.StartsWith("P2-", x.Code));
            // The source project's task ids are unchanged after cloning.
            var kept = (await _fixture.Call<ITaskService, IEnumerable<PmTask>>(x => x.ListByProjectAsync(_app, p1.Id))).Select(x => x.Id).OrderBy(x => x);
            Assert.Equal(sourceIds, kept);
        }
    }
}
