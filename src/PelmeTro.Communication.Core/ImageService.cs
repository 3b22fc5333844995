/*
 * Stores images under the images subfolder of the configured root, with metadata kept in
 * IFileRepository, following the same save, open and delete steps as the general file service.
 * Files get a fresh Guid name plus the original extension. The stored relative path is later
 * combined with the root again to read or delete them.
 */
using PelmeTro.Shared.Enums;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Communication.Core;

/// <summary>Сервис изображений — metadata в БД + binary в FileStorageOptions.RootPath/images.</summary>
public class ImageService : IImageService
{
    private readonly IFileRepository _repository;
    private readonly string _rootPath;
    private const string Subfolder = "images";

    public ImageService(IFileRepository repository, FileStorageOptions options)
    {
        _repository = repository;
        _rootPath = options.RootPath;
    }

    /// <summary>
    /// The category is set to Image without checking the extension, so a "notes.txt" saved here is
    /// still recorded as an image. Bytes are written and the size is taken from the written file
    /// before the metadata row is added.
    /// </summary>
    public async Task<FileMetadata> SaveAsync(Guid ownerAgentId, string fileName, string contentType, Stream content, CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        var ext = Path.GetExtension(fileName);
        var relativePath = Path.Combine(Subfolder, $"{id}{ext}");
        var physical = Path.Combine(_rootPath, relativePath);

        var dir = Path.GetDirectoryName(physical);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        long size;
        await using (var fs = File.Create(physical))
        {
            await content.CopyToAsync(fs, ct);
            size = fs.Length;
        }

        var metadata = new FileMetadata
        {
            Id = id,
            Name = fileName,
            Size = size,
            ContentType = contentType,
            Path = relativePath,
            UploadedAt = DateTime.UtcNow,
            FileType = FileType.Image,
            OwnerAgentId = ownerAgentId
        };

        await _repository.AddAsync(metadata, ct);
        return metadata;
    }

    public async Task<FileMetadata?> GetMetadataAsync(Guid fileId, CancellationToken ct = default)
        => await _repository.GetByIdAsync(fileId, ct);

    /// <summary>
    /// Null means either there is no metadata row or the file is missing on disk; the caller must
    /// dispose the returned stream.
    /// </summary>
    public async Task<(FileMetadata Metadata, Stream Content)?> OpenAsync(Guid fileId, CancellationToken ct = default)
    {
        var meta = await _repository.GetByIdAsync(fileId, ct);
        if (meta is null) return null;

        var physical = Path.Combine(_rootPath, meta.Path);
        if (!File.Exists(physical)) return null;

        var stream = new FileStream(physical, FileMode.Open, FileAccess.Read, FileShare.Read);
        return (meta, stream);
    }

    /// <summary>
    /// Only a missing row gives false; the row is removed even if its file was already gone.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid fileId, CancellationToken ct = default)
    {
        var meta = await _repository.GetByIdAsync(fileId, ct);
        if (meta is null) return false;

        var physical = Path.Combine(_rootPath, meta.Path);
        if (File.Exists(physical)) File.Delete(physical);

        await _repository.DeleteAsync(meta, ct);
        return true;
    }
}
