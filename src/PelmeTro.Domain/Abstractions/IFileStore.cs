/*
 * Pairs a file's metadata with its content stream: WriteAsync takes both, and OpenAsync returns
 * both as one nullable tuple.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Storage port for attachments: metadata plus content.</summary>
public interface IFileStore
{
    Task<FileMetadata?> GetMetadataAsync(Guid fileId, CancellationToken ct = default);
    Task WriteAsync(FileMetadata metadata, Stream content, CancellationToken ct = default);
    Task<(FileMetadata Metadata, Stream Content)?> OpenAsync(Guid fileId, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid fileId, CancellationToken ct = default);
}
