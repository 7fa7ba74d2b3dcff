/*
 * Registers the project-management module with dependency injection: the EF Core SQL Server
 * context, the shared framework component sets, a settings singleton, permission validators,
 * repositories, model factories and services. The database registration picks between two setups.
 * One chooses the connection string per request from the application id on the incoming HTTP
 * request. The other uses one fixed connection string shared through a context pool.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.Business;
using GALREVAN.FileManagementService.Client;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Services.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Configuration;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Business.Configs;

namespace GALREVAN.ProjectManagement.Business
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The branch depends on whether a default ProjectManagementDbSettings with a connection
        /// string exists. If it does, a non-pooled context is registered whose options lambda runs
        /// when the options are resolved for a scope, so the connection string can differ per
        /// request. Otherwise a pool of up to 1024 contexts shares one string read at registration
        /// time.
        /// </summary>
        public static IServiceCollection RegisterProjectManagementServiceComponentDbs(this IServiceCollection services, IConfiguration configuration)
        {
            var defaultPmServiceDbSetting = configuration.GetDefaultSetting<ProjectManagementDbSettings>();
            if (defaultPmServiceDbSetting != null && !string.IsNullOrWhiteSpace(defaultPmServiceDbSetting.ConnectionString))
            {
                services.AddDbContext<ProjectMngDbContext>((serviceProvider, optionsBuilder) =>
                {
                    // This default is kept when there is no HTTP request, no application id on it,
                    // or no setting found.
                    var connectionString = defaultPmServiceDbSetting.ConnectionString;
                    var httpContextAccessor = serviceProvider.GetService<IHttpContextAccessor>();
                    if (httpContextAccessor != null)
                    {
                        if (httpContextAccessor.HttpContext?.Request != null)
                        {
                            var appId = httpContextAccessor.HttpContext.Request.GetApplicationId();
                            if (appId != null)
                            {
                                // Lookup order for a request is the setting keyed by the
                                // application id, then the DbSettings section. For example, an
                                // application without its own connection string uses DbSettings.
                                var setting = configuration.GetSetting<ProjectManagementDbSettings>(appId.ToString());
                                if (setting == null || string.IsNullOrWhiteSpace(setting.ConnectionString))
                                {
                                    setting = configuration.GetSection("DbSettings").Get<ProjectManagementDbSettings>();
                                }
                                if (setting != null)
                                {

                                    connectionString = setting.ConnectionString;
                                }

                            }
                        }
                    }
                    optionsBuilder.UseSqlServer(connectionString);
                });
            }
            else
            {
                // The fallback order is the ProjectManagementDbSettings section, then the
                // DbSettings section.
                var dbSettings = configuration.GetSection("ProjectManagementDbSettings").Get<ProjectManagementDbSettings>();
                if (dbSettings == null || string.IsNullOrWhiteSpace(dbSettings.ConnectionString))
                {
                    dbSettings = configuration.GetSection("DbSettings").Get<ProjectManagementDbSettings>();
                }
                // Pooling fits here because the options never vary; 1024 is the pool size.
                services.AddDbContextPool<ProjectMngDbContext>(x => x.UseSqlServer(dbSettings.ConnectionString), 1024);
            }

            return services;
        }

        /// <summary>
        /// Entry point for the module: runs the database registration above, then the shared
        /// component sets, then the module's own types.
        /// </summary>
        public static IServiceCollection RegisterProjectManagementServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.RegisterProjectManagementServiceComponentDbs(configuration);

            services.RegisterCacheComponents(configuration);
            services.RegisterBaseServiceComponents(configuration);
            services.RegisterBaseCategoryComponents(configuration);
            services.RegisterSequenceServiceComponents(configuration);

            // Read once at registration and shared as a single instance for the app's lifetime.
            var statusByDateSettings = configuration.GetDefaultSetting<StatusByDateSettings>("StatusByDateSettings");
            services.AddSingleton(typeof(StatusByDateSettings), statusByDateSettings);

            services.RegisterFileServiceComponents(configuration);

            // Three implementations share one interface. Resolving
            // IEnumerable<IPermissionValidator> yields all three in this order, while resolving a
            // single IPermissionValidator yields the last one registered.
            services.AddScoped<IPermissionValidator, AllowAllModifyPermissionValidator>();
            services.AddScoped<IPermissionValidator, AllowAssigneeModifyPermissionValidator>();
            services.AddScoped<IPermissionValidator, ManagerIsGodPermissionValidator>();
            services.AddScoped<IPermissionValidatorResolver, PermissionValidatorResolver>();

            services.AddScoped<IProjectRepository, EfProjectRepository>();
            services.AddScoped<ITaskRepository, EfTaskRepository>();
            services.AddScoped<ITaskRelationRepository, TaskRelationRepository>();
            services.AddScoped<IProjectTemplateRepository, ProjectTemplateRepository>();

            services.AddScoped<IProjectModelFactory, ProjectModelFactory>();
            services.AddScoped<ITaskModelFactory, TaskModelFactory>();
            services.AddScoped<ITaskRelationModelFactory, TaskRelationModelFactory>();
            services.AddScoped<ITemplateModelFactory, TemplateModelFactory>();

            services.AddScoped<ITaskService, TaskService>();
            services.AddScoped<IProjectService, ProjectService>();
            services.AddScoped<IProjectTemplateService, ProjectTemplateService>();
            services.AddScoped<ITaskExtendPropertyRepository, TaskExtendPropertyRepository>();
            return services;
        }


    }

    /// <summary>
    /// Grants every permission check for any entity and actor, since each override returns true.
    /// </summary>
    public class AllowAllModifyPermissionValidator : BasePermissionValidator, IPermissionValidator
    {
        public override bool AllowToView(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToModify(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToChangeStatus(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToModifyManager(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToModifyAssignee(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToModifySupervisor(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToModifyCoordinator(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public override bool AllowToModifyFromDate(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToModifyToDate(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToModifyFinishDate(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
        public override bool AllowToCreateSubTasks(Entities.Interfaces.IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
    }
}
