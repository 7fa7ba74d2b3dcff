/*
 * Checks the service wiring built by PmFixture.BuildProvider and how it chooses a database for
 * each application. One test resolves every registered non-generic service. Two others save
 * projects and then query PmProjects directly with MySqlConnector to see which database each row
 * reached. An X-ApplicationId header on the current HTTP request sends the save to that
 * application's configured connection string; with no request the default one is used; and a bare
 * DbSettings section works on its own.
 */
using GALREVAN.ProjectManagement.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>
    /// Sharing the "db" collection keeps xUnit from running this class in parallel with the other
    /// database test classes.
    /// </summary>
    [Collection("db")]
    public class WiringTests
    {
        private static readonly string DefaultDatabase = PmFixture.Settings["Settings:Default:ProjectManagementDbSettings:ConnectionString"];
        private static readonly string SecondDatabase = PmFixture.Settings["SecondDatabase"];

        [Fact]
        public void EveryRegisteredServiceResolves()
        {
            var services = new ServiceCollection();
            using var provider = PmFixture.BuildProvider(PmFixture.Settings, services);
            using var scope = provider.CreateScope();
            // Open generic definitions are skipped because GetService cannot resolve them without
            // type arguments.
            foreach (var descriptor in services.Where(x => !x.ServiceType.IsGenericTypeDefinition))
            {
                Assert.NotNull(scope.ServiceProvider.GetService(descriptor.ServiceType));
            }
        }

        [Fact]
        public async Task AProjectLandsInTheDatabaseOfTheRequestsApplication()
        {
            var applicationX = Guid.NewGuid();
            // Layers a connection string for applicationX, pointing at the second database, on top
            // of the fixture's settings.
            var configuration = new ConfigurationBuilder().AddConfiguration(PmFixture.Settings)
                .AddInMemoryCollection(new Dictionary<string, string> { [$"Settings:{applicationX}:ProjectManagementDbSettings:ConnectionString"] = SecondDatabase })
                .Build();
            var services = new ServiceCollection().AddHttpContextAccessor();
            using var provider = PmFixture.BuildProvider(configuration, services);
            var user = PmFixture.NewUser();

            using (var scope = provider.CreateScope())
            {
                var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
                accessor.HttpContext = new DefaultHttpContext();
                // The header names applicationX, so this save is expected to land in the second
                // database.
                accessor.HttpContext.Request.Headers["X-ApplicationId"] = applicationX.ToString();
                await scope.ServiceProvider.GetRequiredService<IProjectService>().SaveAsync(applicationX, new PmProject { Code = "IN-REQUEST" }, user);
                // Cleared so the second save, made later in this same method, runs with no HTTP
                // context and falls back to the default database.
                accessor.HttpContext = null;
            }
            using (var scope = provider.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IProjectService>().SaveAsync(applicationX, new PmProject { Code = "OUTSIDE" }, user);
            }

            Assert.Equal(new[] { "IN-REQUEST" }, await ProjectCodes(SecondDatabase, applicationX));
            Assert.Equal(new[] { "OUTSIDE" }, await ProjectCodes(DefaultDatabase, applicationX));
        }

        [Fact]
        public async Task ADbSettingsSectionAloneIsEnough()
        {
            // The configuration holds only a DbSettings connection string, with no Settings
            // section at all.
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["DbSettings:ConnectionString"] = SecondDatabase })
                .Build();
            using var provider = PmFixture.BuildProvider(configuration, new ServiceCollection());
            var applicationId = Guid.NewGuid();

            using (var scope = provider.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IProjectService>().SaveAsync(applicationId, new PmProject { Code = "DB-SETTINGS" }, PmFixture.NewUser());
            }

            Assert.Equal(new[] { "DB-SETTINGS" }, await ProjectCodes(SecondDatabase, applicationId));
        }

        /// <summary>
        /// Reads the project codes stored for one application directly from the given database,
        /// skipping the services under test.
        /// </summary>
        private static async Task<List<string>> ProjectCodes(string connectionString, Guid applicationId)
        {
            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync();
            await using var command = new MySqlCommand("SELECT Code FROM PmProjects WHERE ApplicationId = @applicationId", connection);
            command.Parameters.AddWithValue("@applicationId", applicationId.ToString());
            var codes = new List<string>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                codes.Add(reader.GetString(0));
            }
            return codes;
        }
    }
}
