/*
 * Each copy of a direct message in a local agent's mailbox, sent or received, is one row.
 * Direction distinguishes the two, and ProxyId with PartnerAgentUrl links the row to the
 * relationship with the other agent.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

/// <summary>A direct message in a local agent's mailbox, incoming or outgoing.</summary>
public class MailboxMessage
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public Guid ProxyId { get; set; }
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string PartnerAgentName { get; set; } = string.Empty;
    public MessageDirection Direction { get; set; }
    public string Content { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public DateTime SentAt { get; set; }
    /// <summary>
    /// The sent and received copies share this id; the example matches them by it.
    /// </summary>
    public Guid ConversationId { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public string? Signature { get; set; }
    /// <summary>
    /// These fields are the outbox state that IMessageRepository's pending and delivered-or-failed
    /// queries filter and sort by.
    /// </summary>
    public DeliveryStatus DeliveryStatus { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public DateTime? LastDeliveryAttempt { get; set; }
    public int RetryCount { get; set; }
    public bool WasDelayed { get; set; }
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}
