/*
 * Holds what a local agent supplies to send a direct message: the target URL and content, a Type
 * that defaults to "text", an optional payload and signature, and optional attachment details.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared.DTOs;

/// <summary>A direct message a local agent asks to send.</summary>
public class SendMessageRequestDto
{
    public string ToAgentUrl { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string Type { get; set; } = "text";
    public string? PayloadJson { get; set; }
    public string? Signature { get; set; }
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}
