// Stand-in for GALREVAN.BaseService (the maker's own library, not to be had here): the sequence service that
// hands out task codes, and the registrations, written from their callers.
using System.Collections.Concurrent;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.BaseService.Entities
{
    /// <summary>A numbering: Prefix + NumberNext padded to Padding digits, then NumberNext grows by NumberIncrement.</summary>
    public class Sequence
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string Prefix { get; set; }
        public string Implementation { get; set; }
        public int NumberIncrement { get; set; }
        public int NumberNext { get; set; }
        public int Padding { get; set; }
    }

    public class SequenceNumber
    {
        public string Value { get; set; }
    }
}

namespace GALREVAN.BaseService.Business.Sequence
{
    public interface ISequenceService
    {
        /// <summary>The next number of the sequence; null when there is no such active sequence.</summary>
        Task<SequenceNumber> GetNextSequenceById(Guid applicationId, Guid sequenceId);
        Task<Entities.Sequence> SaveAsync(Guid applicationId, Entities.Sequence sequence);
    }

    /// <summary>Keeps the sequences of each application in memory.</summary>
    public class SequenceService : ISequenceService
    {
        private readonly ConcurrentDictionary<(Guid, Guid), Entities.Sequence> _sequences = new();

        public Task<SequenceNumber> GetNextSequenceById(Guid applicationId, Guid sequenceId)
        {
            if (!_sequences.TryGetValue((applicationId, sequenceId), out var sequence) || !sequence.IsActive)
            {
                return Task.FromResult<SequenceNumber>(null);
            }
            lock (sequence)
            {
                var value = sequence.Prefix + sequence.NumberNext.ToString().PadLeft(sequence.Padding, '0');
                sequence.NumberNext += sequence.NumberIncrement;
                return Task.FromResult(new SequenceNumber { Value = value });
            }
        }

        public Task<Entities.Sequence> SaveAsync(Guid applicationId, Entities.Sequence sequence)
        {
            _sequences[(applicationId, sequence.Id)] = sequence;
            return Task.FromResult(sequence);
        }
    }
}

namespace GALREVAN.BaseService.Business
{
    public static class BaseServiceCollectionExtensions
    {
        /// <summary>This library uses no BaseService service but the sequences, registered below.</summary>
        public static IServiceCollection RegisterBaseServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            return services;
        }

        public static IServiceCollection RegisterSequenceServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<ISequenceService, SequenceService>();
            return services;
        }
    }
}
