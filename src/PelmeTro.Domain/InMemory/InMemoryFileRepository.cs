/*
 * Stores file metadata in a concurrent dictionary keyed by Id; adding, reading and deleting all go
 * through that key and finish synchronously.
 */
using System.Collections.Concurrent;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.InMemory;

/// <summary>Thread-safe in-memory <see cref="IFileRepository"/>; data lives until the process ends.</summary>
public sealed class InMemoryFileRepository : IFileRepository
{
    private readonly ConcurrentDictionary<Guid, FileMetadata> _files = new();

    public Task AddAsync(FileMetadata metadata, CancellationToken ct = default)
    {
        // Adding metadata whose Id is already stored replaces the earlier entry.
        _files[metadata.Id] = metadata;
        return Task.CompletedTask;
    }

    public Task<FileMetadata?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => Task.FromResult(_files.GetValueOrDefault(id));

    public Task DeleteAsync(FileMetadata metadata, CancellationToken ct = default)
    {
        // Only the Id of the passed metadata matters; removing an Id that is not stored does
        // nothing.
        _files.TryRemove(metadata.Id, out _);
        return Task.CompletedTask;
    }
}
