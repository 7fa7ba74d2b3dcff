// The host's part, as an API program does it: settings, logging, Hangfire with a server, the library's
// registration. The schema is applied by stubs/start-db.sh, which starts the database stand-in.
using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Builds a generic host rooted at the program's directory, with Hangfire on in-memory storage, a
// Hangfire server and the project-management services, then starts it. Inside one service scope it
// saves a project, saves two tasks under that project's id, reads back the project's tasks sorted
// by code, and prints each code and name before stopping the host.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
// Hangfire's jobs live in process memory here, so nothing queued outlives this run.
builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
builder.Services.AddHangfireServer();
builder.Services.RegisterProjectManagementServiceComponents(builder.Configuration);

using var host = builder.Build();
// The host is started before any service is used, so the Hangfire server runs while the demo saves
// and reads.
await host.StartAsync();

var applicationId = Guid.NewGuid();
var user = new RequestUser { UserId = Guid.NewGuid() };
using (var scope = host.Services.CreateScope())
{
    var projectService = scope.ServiceProvider.GetRequiredService<IProjectService>();
    var taskService = scope.ServiceProvider.GetRequiredService<ITaskService>();

    // The returned project is kept because its Id is what both tasks below are filed under.
    var project = await projectService.SaveAsync(applicationId, new PmProject { Code = "DEMO", Name = "Demo project" }, user);
    await taskService.SaveAsync(applicationId, new[]
    {
        new PmTask { ProjectId = project.Id, Name = "Write the plan" },
        new PmTask { ProjectId = project.Id, Name = "Review the plan" }
    }, user);

    var tasks = await taskService.GetByProjectAsync(applicationId, project.Id, new TaskQueryModel { Sort = "Code" }, user);
    foreach (var task in tasks.Content)
    {
        Console.WriteLine($"{task.Code} {task.Name}");
    }
}

await host.StopAsync();
