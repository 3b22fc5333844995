/*
 * Stores attachment metadata rows keyed by file id. Deletion takes the loaded entity rather than
 * its id.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Metadata of stored attachments.</summary>
public interface IFileRepository
{
    Task AddAsync(FileMetadata metadata, CancellationToken ct = default);
    Task<FileMetadata?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task DeleteAsync(FileMetadata metadata, CancellationToken ct = default);
}
