/*
 * Declares image storage: saving a stream yields FileMetadata, and the lookup, open and delete
 * members all take a file id; lookup and open have nullable results for callers to check.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Communication.Core;

public interface IImageService
{
    Task<FileMetadata> SaveAsync(
        Guid ownerAgentId,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken ct = default);

    /// <summary>
    /// A null result must be handled by callers before reading metadata fields.
    /// </summary>
    Task<FileMetadata?> GetMetadataAsync(
        Guid fileId, CancellationToken ct = default);

    /// <summary>Returns a file stream + metadata, or null if not accessible.</summary>
    Task<(FileMetadata Metadata, Stream Content)?> OpenAsync(
        Guid fileId, CancellationToken ct = default);

    Task<bool> DeleteAsync(Guid fileId, CancellationToken ct = default);
}
