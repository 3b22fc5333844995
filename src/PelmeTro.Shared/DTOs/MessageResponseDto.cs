/*
 * Carries a stored direct message back to a local caller, combining its partner, content, read
 * state, delivery state and signature with optional attachment details. The attachment fields are
 * nullable, so a message without a file can leave them unset.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared.DTOs;

/// <summary>A stored direct message as returned to a local caller.</summary>
public class MessageResponseDto
{
    public Guid Id { get; set; }
    public Guid ProxyId { get; set; }
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string PartnerAgentName { get; set; } = string.Empty;
    public MessageDirection Direction { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public Guid ConversationId { get; set; }
    public string? Signature { get; set; }
    public DeliveryStatus DeliveryStatus { get; set; }
    public bool WasDelayed { get; set; }

    /// <summary>True while the message waits in the outbox for delivery.</summary>
    public bool PendingDelivery { get; set; }

    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}
