// Stand-in for GALREVAN.Framework (the maker's own library, not to be had here): only the members that
// GALREVAN.ProjectManagement.Business calls, written from its callers.
using System.Collections.Concurrent;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using GALREVAN.Framework.Common;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

namespace GALREVAN.Framework.Business
{
    /// <summary>The user a call is made for, with the roles and rights that the user holds.</summary>
    public class RequestUser
    {
        public Guid UserId { get; set; }
        public bool IsSuperUser { get; set; }
        public List<string> ListRoles { get; set; } = new();
        public List<string> ListRights { get; set; } = new();
    }
}

namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public Pagination()
        {
        }

        public Pagination(int totalRecords, int currentPage, int pageSize)
        {
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
        }

        public int TotalRecords { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public List<T> Content { get; set; } = new();
    }

    public static class EnumerableExtensions
    {
        /// <summary>Runs the selector on each item in turn (a DbContext takes one call at a time).</summary>
        public static async Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            var results = new List<TResult>();
            foreach (var item in source)
            {
                results.Add(await selector(item));
            }
            return results;
        }
    }

    public static class AutoMapperUtils
    {
        private static readonly ConcurrentDictionary<(Type, Type), IMapper> Mappers = new();

        /// <summary>Maps the members of the same name.</summary>
        public static TDestination AutoMap<TSource, TDestination>(TSource source)
        {
            var mapper = Mappers.GetOrAdd((typeof(TSource), typeof(TDestination)), _ =>
                new MapperConfiguration(cfg => cfg.CreateMap<TSource, TDestination>(MemberList.None)).CreateMapper());
            return mapper.Map<TSource, TDestination>(source);
        }
    }
}

namespace GALREVAN.Framework.Common.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }

    public class ExistException : Exception
    {
        public ExistException(string message) : base(message)
        {
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>A deep copy through JSON; null for null.</summary>
        public static T Clone<T>(this T source)
        {
            if (source == null)
            {
                return default;
            }
            var type = typeof(T).IsInterface || typeof(T).IsAbstract ? typeof(T) : source.GetType();
            return (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(source, type), type);
        }

        public static TDestination AutoMap<TSource, TDestination>(this TSource source)
        {
            return AutoMapperUtils.AutoMap<TSource, TDestination>(source);
        }
    }
}

namespace GALREVAN.Framework.Common.Configs
{
    public class DBSettings
    {
        public string ConnectionString { get; set; }
    }
}

namespace GALREVAN.Framework.Configuration
{
    /// <summary>
    /// Settings per application, with a default: Settings:{applicationId}:{key}, else Settings:Default:{key}.
    /// A settings class is read under its type name.
    /// </summary>
    public static class SettingsExtensions
    {
        public static T GetDefaultSetting<T>(this IConfiguration configuration) where T : class, new()
        {
            return configuration.GetDefaultSetting<T>(typeof(T).Name);
        }

        public static T GetDefaultSetting<T>(this IConfiguration configuration, string key) where T : class, new()
        {
            return configuration.GetSection($"Settings:Default:{key}").Get<T>() ?? new T();
        }

        public static T GetSetting<T>(this IConfiguration configuration, string applicationId)
        {
            return configuration.GetSetting<T>(applicationId, typeof(T).Name);
        }

        public static T GetSetting<T>(this IConfiguration configuration, string applicationId, string key)
        {
            var section = configuration.GetSection($"Settings:{applicationId}:{key}");
            if (!section.Exists())
            {
                section = configuration.GetSection($"Settings:Default:{key}");
            }
            return section.Get<T>();
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public static class HttpRequestExtensions
    {
        public const string ApplicationIdHeader = "X-ApplicationId";

        /// <summary>The application id that the request carries in its X-ApplicationId header.</summary>
        public static Guid? GetApplicationId(this HttpRequest request)
        {
            return Guid.TryParse(request.Headers[ApplicationIdHeader], out var applicationId) ? applicationId : null;
        }
    }
}

namespace GALREVAN.Framework.Services.Cache
{
    public interface ICacheService
    {
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory);
        void Remove(string key);
    }

    /// <summary>
    /// Keeps values as JSON in a memory cache, as a distributed cache would: each scope gets its own copy,
    /// and within a scope one key gives one instance. Null is not kept.
    /// </summary>
    public class MemoryCacheService : ICacheService
    {
        private static readonly TimeSpan Expiration = TimeSpan.FromMinutes(30);
        private readonly IMemoryCache _memoryCache;
        private readonly Dictionary<string, object> _scopeValues = new();

        public MemoryCacheService(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
        {
            if (_scopeValues.TryGetValue(key, out var scopeValue))
            {
                return (T)scopeValue;
            }

            T value;
            if (_memoryCache.TryGetValue(key, out string json))
            {
                value = JsonSerializer.Deserialize<T>(json);
            }
            else
            {
                value = await factory();
                if (value == null)
                {
                    return value;
                }
                _memoryCache.Set(key, JsonSerializer.Serialize(value), Expiration);
            }

            _scopeValues[key] = value;
            return value;
        }

        public void Remove(string key)
        {
            _memoryCache.Remove(key);
            _scopeValues.Remove(key);
        }
    }

    public static class CacheServiceCollectionExtensions
    {
        public static IServiceCollection RegisterCacheComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddMemoryCache();
            services.AddScoped<ICacheService, MemoryCacheService>();
            return services;
        }
    }
}

namespace GALREVAN.Framework.DB.Extensions
{
    public static class QueryExtensions
    {
        /// <summary>One page of the query, sorted by sort ("Name", "-Name" descending, several joined by commas) when given.</summary>
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sort)
        {
            var totalRecords = await query.CountAsync();
            if (!string.IsNullOrWhiteSpace(sort))
            {
                query = OrderBy(query, sort);
            }
            var content = await query.Skip((currentPage - 1) * pageSize).Take(pageSize).ToListAsync();
            return new Pagination<T>(totalRecords, currentPage, pageSize) { Content = content };
        }

        private static IQueryable<T> OrderBy<T>(IQueryable<T> query, string sort)
        {
            var first = true;
            foreach (var part in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var descending = part.StartsWith('-');
                var property = typeof(T).GetProperty(part.TrimStart('-', '+'), BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new ArgumentException($"Cannot sort by {part}");
                var parameter = Expression.Parameter(typeof(T), "x");
                var keySelector = Expression.Lambda(Expression.Property(parameter, property), parameter);
                var method = first ? (descending ? "OrderByDescending" : "OrderBy") : (descending ? "ThenByDescending" : "ThenBy");
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, new[] { typeof(T), property.PropertyType },
                    query.Expression, Expression.Quote(keySelector)));
                first = false;
            }
            return query;
        }

        /// <summary>Runs a stored procedure with the given parameters.</summary>
        public static async Task<int> ExecuteCommand(this DbContext dbContext, string storedProcedure, List<SqlParameter> parameters)
        {
            var connection = dbContext.Database.GetDbConnection();
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                await connection.OpenAsync();
            }
            try
            {
                await using var command = connection.CreateCommand();
                command.CommandText = storedProcedure;
                command.CommandType = CommandType.StoredProcedure;
                command.Transaction = dbContext.Database.CurrentTransaction?.GetDbTransaction();
                foreach (var parameter in parameters)
                {
                    var dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameter.ParameterName;
                    dbParameter.Value = parameter.Value ?? DBNull.Value;
                    command.Parameters.Add(dbParameter);
                }
                return await command.ExecuteNonQueryAsync();
            }
            finally
            {
                if (opened)
                {
                    await connection.CloseAsync();
                }
            }
        }

        /// <summary>The named values as parameters of the database's provider (MariaDB's, under the SQL Server stand-in).</summary>
        public static object[] ConvertToSqlParameters(this IDictionary<string, object> parameters)
        {
            return parameters.Select(x => (object)new MySqlParameter(x.Key, x.Value ?? DBNull.Value)).ToArray();
        }
    }
}

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// Skips a job when an identical one (same method and arguments) is already queued and not yet started.
    /// </summary>
    public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private static readonly ConcurrentDictionary<string, byte> Queued = new();

        public void OnCreating(CreatingContext context)
        {
            if (!Queued.TryAdd(Fingerprint(context.Job), 0))
            {
                context.Canceled = true;
            }
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
            Queued.TryRemove(Fingerprint(context.BackgroundJob.Job), out _);
        }

        public void OnPerformed(PerformedContext context)
        {
        }

        private static string Fingerprint(Job job)
        {
            return $"{job.Type.FullName}.{job.Method.Name}({string.Join(",", job.Args)})";
        }
    }
}
