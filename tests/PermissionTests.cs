/*
 * Checks the permission validators directly, without the host. It covers the view, modify and
 * change-status rules, the AllowTo flags set on view models, and the query restriction built for
 * an actor. The older *Validation classes are checked the same way. One test builds a separate
 * provider to see which validator an application's setting selects, and one saves a project and
 * tasks through the host to read their StatusByDate. The default user holds only the role "staff".
 */
using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>The permission rules, the validator chosen by setting, and status by date.</summary>
    [Collection("db")]
    public class PermissionTests
    {
        /// <summary>
        /// A right is passed as the hexadecimal text of a number. The tests show that holding
        /// PmAdminRight lets a user modify any task, and holding PmSupervisorRight lets a user view
        /// but not modify.
        /// </summary>
        private static readonly string PmAdminRight = 190617.ToString("X");
        private static readonly string PmSupervisorRight = 190609.ToString("X");
        private readonly PmFixture _fixture;
        /// <summary>
        /// Task ManagementObj entries and the query's ActorInfo are compared with the role "staff".
        /// </summary>
        private readonly RequestUser _user = PmFixture.NewUser("staff");

        public PermissionTests(PmFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ManagerIsGodLetsOwnersAndManagersModifyAndAssigneesChangeStatus()
        {
            var validator = new ManagerIsGodPermissionValidator();
            var id = _user.UserId.ToString();

            // A super user may modify a task that has no owner, manager or assignee at all.
            Assert.True(validator.AllowToModify(new PmTask(), new RequestUser { IsSuperUser = true }));
            var admin = new RequestUser { UserId = Guid.NewGuid(), ListRights = new List<string> { PmAdminRight } };
            Assert.True(validator.AllowToModify(new PmTask(), admin));
            var supervisor = new RequestUser { UserId = Guid.NewGuid(), ListRights = new List<string> { PmSupervisorRight } };
            Assert.True(validator.AllowToView(new PmTask(), supervisor));
            Assert.False(validator.AllowToModify(new PmTask(), supervisor));

            Assert.True(validator.AllowToModify(new PmTask { OwnerObj = new List<string> { id } }, _user));
            Assert.True(validator.AllowToModify(new PmTask { ManagementObj = new List<string> { "staff" } }, _user));
            // Being an assignee allows a status change but not a modification.
            var assigned = new PmTask { AssigneeObj = new List<string> { id } };
            Assert.True(validator.AllowToChangeStatus(assigned, _user));
            Assert.False(validator.AllowToModify(assigned, _user));
            // The task is owned by someone else and lists no role of the user, so view, modify and
            // status change are all refused.
            var foreign = new PmTask { OwnerObj = new List<string> { Guid.NewGuid().ToString() } };
            Assert.False(validator.AllowToView(foreign, _user));
            Assert.False(validator.AllowToModify(foreign, _user));
            Assert.False(validator.AllowToChangeStatus(foreign, _user));
        }

        [Fact]
        public void SetModelPermissionSetsEveryFlag()
        {
            var validator = new ManagerIsGodPermissionValidator();
            // Collects every public AllowTo* property by reflection. If a flag is added or
            // removed, the count check of 11 fails and the test has to be revisited.
            var flags = typeof(PmBaseViewModel).GetProperties().Where(x => x.Name.StartsWith("AllowTo")).ToList();

            // An owned model gets every flag true and an empty model gets every flag false. The
            // property name is passed as the assertion message so a failure names the flag.
            var owned = validator.SetModelPermission(new TaskViewModel { OwnerObj = new List<string> { _user.UserId.ToString() } }, _user);
            var foreign = validator.SetModelPermission(new TaskViewModel(), _user);

            Assert.Equal(11, flags.Count);
            Assert.All(flags, x => Assert.True((bool)x.GetValue(owned), x.Name));
            Assert.All(flags, x => Assert.False((bool)x.GetValue(foreign), x.Name));
        }

        [Fact]
        public void TheOtherValidatorsLetAssigneesOrEveryoneModify()
        {
            var assigned = new PmTask { AssigneeObj = new List<string> { _user.UserId.ToString() } };

            // AllowAssigneeModify lets an assignee modify but refuses a task without one.
            // AllowAllModify accepts even an empty task.
            Assert.True(new AllowAssigneeModifyPermissionValidator().AllowToModify(assigned, _user));
            Assert.False(new AllowAssigneeModifyPermissionValidator().AllowToModify(new PmTask(), _user));
            Assert.True(new AllowAllModifyPermissionValidator().AllowToModify(new PmTask(), _user));
        }

        [Fact]
        public void AnActorWithoutARoleListIsRefused()
        {
            // A null ListRoles must not break the checks. View and modify are refused.
            var noRoles = new RequestUser { UserId = Guid.NewGuid(), ListRoles = null };
            var foreign = new PmTask { OwnerObj = new List<string> { Guid.NewGuid().ToString() } };

            Assert.False(new AllowAssigneeModifyPermissionValidator().AllowToView(foreign, noRoles));
            Assert.False(new ManagerIsGodPermissionValidator().AllowToModify(foreign, noRoles));
            // Assert.Empty fails on null, so ActorInfo comes back as an empty collection rather
            // than null when there are no roles.
            Assert.Empty(new ManagerIsGodPermissionValidation().BuildQueryModel(new TaskQueryModel(), noRoles).ActorInfo);
        }

        [Fact]
        public void AQueryIsLimitedToTheActorUnlessASuperUserAsks()
        {
            var validator = new ManagerIsGodPermissionValidator();

            var limited = validator.BuildQueryModel(new TaskQueryModel(), _user);
            var open = validator.BuildQueryModel(new TaskQueryModel(), new RequestUser { UserId = Guid.NewGuid(), IsSuperUser = true });

            // A normal user's query is bound to their UserId and roles. A super user's query has
            // ActorUser and ActorInfo both null, which is what leaves it unlimited.
            Assert.Equal(_user.UserId, limited.ActorUser);
            Assert.Equal(new[] { "staff" }, limited.ActorInfo);
            Assert.Null(open.ActorUser);
            Assert.Null(open.ActorInfo);
        }

        [Fact]
        public async Task TheApplicationsSettingChoosesTheValidator()
        {
            var applicationId = Guid.NewGuid().ToString();
            // An in-memory entry is added for one fresh application id on top of appsettings.json.
            // Later sources win on the same key.
            var configuration = new ConfigurationBuilder().AddConfiguration(PmFixture.Settings)
                .AddInMemoryCollection(new Dictionary<string, string> { [$"Settings:{applicationId}:PermissionValidator"] = "AllowAllModify" })
                .Build();
            // Builds a provider without the host, so the setting reaches the library's
            // registration through configuration alone.
            using var provider = PmFixture.BuildProvider(configuration, new ServiceCollection());
            using var scope = provider.CreateScope();
            var resolver = scope.ServiceProvider.GetRequiredService<IPermissionValidatorResolver>();

            // Only the configured application gets AllowAllModify. An application without an entry
            // gets ManagerIsGod here, as does IPermissionValidator resolved with no application.
            Assert.IsType<AllowAllModifyPermissionValidator>(await resolver.GetPermissionValidator(applicationId));
            Assert.IsType<ManagerIsGodPermissionValidator>(await resolver.GetPermissionValidator(Guid.NewGuid().ToString()));
            Assert.IsType<ManagerIsGodPermissionValidator>(scope.ServiceProvider.GetRequiredService<IPermissionValidator>());
        }

        [Fact]
        public async Task ReadTasksAndProjectsCarryTheirStatusByDate()
        {
            // A fresh application id keeps these rows apart from the fixture's other data.
            var app = Guid.NewGuid();
            var today = DateTime.Today;
            var project = await _fixture.Call<IProjectService, ProjectViewModel>(x => x.SaveAsync(app, new PmProject { Code = "LATE", ToDate = today.AddDays(-1) }, _user));
            // Expected mappings: a task due yesterday and not done is OverdueToStart, one due in
            // two days is SoonOverdueToStart, one finished on its due date is FinishOnTime, and
            // one due two days ago but finished today is DoneOverdue.
            var tasks = new[]
            {
                new PmTask { ProjectId = project.Id, Name = "late", ToDate = today.AddDays(-1) },
                new PmTask { ProjectId = project.Id, Name = "soon", ToDate = today.AddDays(2) },
                new PmTask { ProjectId = project.Id, Name = "on time", ToDate = today, FinishDate = today, StatusObj = PmStatusEnums.Done },
                new PmTask { ProjectId = project.Id, Name = "overdue", ToDate = today.AddDays(-2), FinishDate = today, StatusObj = PmStatusEnums.Done }
            };
            var saved = await _fixture.Call<ITaskService, IEnumerable<TaskViewModel>>(x => x.SaveAsync(app, tasks, _user));

            // Each task is read back through FindAsync, since the status by date is checked on
            // what a read returns. The expected array follows the input order, so the test relies
            // on SaveAsync returning the tasks in that order.
            var statuses = new List<PmStatusByDateEnums?>();
            foreach (var task in saved)
            {
                statuses.Add((await _fixture.Call<ITaskService, TaskViewModel>(x => x.FindAsync(app, task.Id, _user))).StatusByDate);
            }
            Assert.Equal(new PmStatusByDateEnums?[]
            {
                PmStatusByDateEnums.OverdueToStart, PmStatusByDateEnums.SoonOverdueToStart, PmStatusByDateEnums.FinishOnTime, PmStatusByDateEnums.DoneOverdue
            }, statuses);
            // The project is due yesterday and has no finish, so it also reads as OverdueToStart.
            Assert.Equal(PmStatusByDateEnums.OverdueToStart, (await _fixture.Call<IProjectService, ProjectViewModel>(x => x.FindAsync(app, project.Id, _user))).StatusByDate);
        }

        [Fact]
        public void TheOlderValidationsComputeTheirOwnFlags()
        {
            var id = _user.UserId.ToString();
            var assigned = new PmTask { AssigneeObj = new List<string> { id } };
            var super = new RequestUser { UserId = Guid.NewGuid(), IsSuperUser = true };

            Assert.True(new AllowAllModifyPermissionValidation().AllowToModify(new PmTask(), _user));
            Assert.True(new AllowAssigneeModifyPermissionValidation().AllowToModify(assigned, _user));
            Assert.False(new AllowAssigneeModifyPermissionValidation().AllowToModify(new PmTask(), _user));
            // Unlike the validator, AllowAssigneeModifyPermissionValidation lets a super user
            // modify an unassigned task.
            Assert.True(new AllowAssigneeModifyPermissionValidation().AllowToModify(new PmTask(), super));
            Assert.True(new ManagerIsGodPermissionValidation().AllowToChangeStatus(assigned, _user));
            Assert.False(new ManagerIsGodPermissionValidation().AllowToModify(assigned, _user));

            var flags = new ManagerIsGodPermissionValidation().SetModelPermission(new TaskViewModel { OwnerObj = new List<string> { id } }, _user);
            Assert.True(flags.AllowToModify && flags.AllowToView && flags.AllowToCreateSubTasks);
            var query = new ManagerIsGodPermissionValidation().BuildQueryModel(new TaskQueryModel(), _user);
            Assert.Equal((_user.UserId, "staff"), (query.ActorUser.Value, query.ActorInfo.Single()));
            // Even AllowAllModify limits a normal user's query to that actor, so free modification
            // does not widen listing.
            Assert.Equal(_user.UserId, new AllowAllModifyPermissionValidation().BuildQueryModel(new TaskQueryModel(), _user).ActorUser);
        }
    }
}
