/*
 * Starts one generic host for the xUnit collection "db". It registers Hangfire with in-memory
 * storage and a server so background jobs run in this process, along with the project-management
 * components configured from appsettings.json and recording interceptors. Tests reach services
 * through Call, which opens a fresh scope for each call. BuildProvider gives the same registration
 * without a host for configuration tests. Eventually polls until background work shows its effect.
 */
using System.Collections.Concurrent;
using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GALREVAN.ProjectManagement.Business.Tests
{
    /// <summary>The host's part, as the example does it, against the MariaDB stand-in (stubs/start-db.sh).</summary>
    public sealed class PmFixture : IAsyncLifetime
    {
        /// <summary>
        /// Set in InitializeAsync; it is null before xUnit calls that method.
        /// </summary>
        public IHost Host { get; private set; }

        /// <summary>
        /// Static so tests can layer overrides on the same file without a fixture instance.
        /// </summary>
        public static IConfiguration Settings { get; } = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();

        public Task InitializeAsync()
        {
            // The content root is the output folder so that builder.Configuration reads the same
            // appsettings.json.
            var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
            // Jobs the services enqueue, such as the project reorder, run on this in-process
            // server. Tests wait for them with Eventually.
            builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
            builder.Services.AddHangfireServer();
            builder.Services.RegisterProjectManagementServiceComponents(builder.Configuration);
            // These are registered after the library's own components and are added alongside any
            // existing registrations, not instead of them.
            builder.Services.AddScoped<ITaskAfterDeletedInterceptor, RecordingTaskAfterDeletedInterceptor>();
            builder.Services.AddScoped<ITaskBeforeSaveInterceptor, RecordingTaskSaveInterceptor>();
            builder.Services.AddScoped<ITaskAfterSavedInterceptor, RecordingTaskSaveInterceptor>();
            Host = builder.Build();
            return Host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            // The host is stopped before it is disposed, so hosted services such as the Hangfire
            // server shut down first.
            await Host.StopAsync();
            Host.Dispose();
        }

        /// <summary>The library's registration with the given settings, without a host.</summary>
        public static ServiceProvider BuildProvider(IConfiguration configuration, IServiceCollection services)
        {
            // Logging is added because no host supplies it here. The configuration is registered
            // so any service asking for IConfiguration gets the one given. The caller must dispose
            // the returned provider.
            services.AddLogging();
            services.AddSingleton(configuration);
            services.RegisterProjectManagementServiceComponents(configuration);
            return services.BuildServiceProvider();
        }

        /// <summary>One call in a scope of its own, as one request of the API.</summary>
        public async Task<T> Call<TService, T>(Func<TService, Task<T>> call)
        {
            // Scoped services resolved for the call are disposed once it completes, so no two
            // calls share scoped state.
            using var scope = Host.Services.CreateScope();
            return await call(scope.ServiceProvider.GetRequiredService<TService>());
        }

        public async Task Call<TService>(Func<TService, Task> call)
        {
            using var scope = Host.Services.CreateScope();
            await call(scope.ServiceProvider.GetRequiredService<TService>());
        }

        public static RequestUser NewUser(params string[] roles)
        {
            // Roles become ListRoles. With no roles the list is empty, not null.
            return new RequestUser { UserId = Guid.NewGuid(), ListRoles = roles.ToList() };
        }

        /// <summary>Waits for what the background jobs do.</summary>
        public static async Task Eventually(Func<Task<bool>> condition)
        {
            // Up to 150 polls 100 ms apart give roughly 15 seconds plus the time the checks take,
            // before the test fails.
            for (var i = 0; i < 150; i++)
            {
                if (await condition())
                {
                    return;
                }
                await Task.Delay(100);
            }
            Assert.Fail("The background work did not happen in time");
        }
    }

    /// <summary>
    /// Every class marked [Collection("db")] shares one PmFixture, and xUnit does not run those
    /// classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<PmFixture>
    {
    }

    public class RecordingTaskAfterDeletedInterceptor : ITaskAfterDeletedInterceptor
    {
        /// <summary>
        /// The bag is static, so records from every scope and test collect here. ConcurrentBag
        /// allows adds from background threads.
        /// </summary>
        public static ConcurrentBag<(Guid ApplicationId, PmTask Task)> Deleted { get; } = new();

        public int Order => 0;

        public Task Intercept(Guid applicationId, PmTask deletedTask, RequestUser actor)
        {
            Deleted.Add((applicationId, deletedTask));
            return Task.CompletedTask;
        }
    }

    public class RecordingTaskSaveInterceptor : ITaskBeforeSaveInterceptor, ITaskAfterSavedInterceptor
    {
        public static ConcurrentBag<(string Kind, PmTask OldTask, PmTask NewTask)> Calls { get; } = new();

        public int Order => 0;

        /// <summary>
        /// The before-save hook gets no application or actor. The after-save overload below does,
        /// and the Kind tag tells the two apart.
        /// </summary>
        public Task Intercept(PmTask oldTask, PmTask newTask)
        {
            Calls.Add(("before", oldTask, newTask));
            return Task.CompletedTask;
        }

        public Task Intercept(Guid applicationId, PmTask oldTask, PmTask updatedTask, RequestUser actor)
        {
            Calls.Add(("after", oldTask, updatedTask));
            return Task.CompletedTask;
        }
    }
}
