// Stand-in for GALREVAN.FileManagementService.Client (the client of the maker's file service, not to be had
// here): it keeps the relations between files and objects in memory, written from its callers.
using System.Collections.Concurrent;
using GALREVAN.FileManagementService.Client.Models.Download;
using GALREVAN.FileManagementService.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FileManagementService.Models
{
    /// <summary>File FileId is related to the object RelatedObjectId.</summary>
    public class FileObjectsRelation
    {
        public Guid FileId { get; set; }
        public Guid RelatedObjectId { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Client.Models.Download
{
    public class FileModel
    {
        public Guid Id { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Client
{
    public interface IFileManagementClient
    {
        /// <summary>The files related to the object; an empty list when there are none.</summary>
        Task<List<FileModel>> GetFilesByRelatedObject(Guid applicationId, Guid relatedObjectId, bool activeOnly);
        Task AddFileRelations(Guid applicationId, List<FileObjectsRelation> relations);
    }

    /// <summary>Keeps each application's file relations; no file is ever made inactive here.</summary>
    public class FileManagementClient : IFileManagementClient
    {
        private readonly ConcurrentDictionary<(Guid, Guid), HashSet<Guid>> _relations = new();

        public Task<List<FileModel>> GetFilesByRelatedObject(Guid applicationId, Guid relatedObjectId, bool activeOnly)
        {
            var files = new List<FileModel>();
            if (_relations.TryGetValue((applicationId, relatedObjectId), out var fileIds))
            {
                lock (fileIds)
                {
                    files.AddRange(fileIds.Select(x => new FileModel { Id = x }));
                }
            }
            return Task.FromResult(files);
        }

        public Task AddFileRelations(Guid applicationId, List<FileObjectsRelation> relations)
        {
            foreach (var relation in relations)
            {
                var fileIds = _relations.GetOrAdd((applicationId, relation.RelatedObjectId), _ => new HashSet<Guid>());
                lock (fileIds)
                {
                    fileIds.Add(relation.FileId);
                }
            }
            return Task.CompletedTask;
        }
    }

    public static class FileServiceCollectionExtensions
    {
        public static IServiceCollection RegisterFileServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IFileManagementClient, FileManagementClient>();
            return services;
        }
    }
}
