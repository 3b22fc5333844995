using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

/// <summary>A stored attachment; <see cref="Path"/> is relative to the storage root.</summary>
public class FileMetadata
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public string ContentType { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public DateTime UploadedAt { get; set; }
    public FileType FileType { get; set; }
    public Guid OwnerAgentId { get; set; }
}
