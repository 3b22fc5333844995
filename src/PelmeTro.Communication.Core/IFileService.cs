using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Extends the base <see cref="IFileStore"/> with a stream-based save path.
/// The base interface only carries byte[] which is fine for images but
/// awkward for larger files arriving via multipart upload.
/// </summary>
public interface IFileService : IFileStore
{
    /// <summary>
    /// Takes the same parameter list as IImageService.SaveAsync, so one upload handler can feed
    /// either service.
    /// </summary>
    Task<FileMetadata> SaveAsync(
        Guid ownerAgentId,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken ct = default);
}
