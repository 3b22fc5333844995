/*
 * Wire shapes for direct messaging. AgentMessageDto carries one message with its sender key,
 * signature and optional attachment fields; ReadReceiptDto names whole conversations rather than
 * single messages.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Models;

/// <summary>A direct message on the wire between two agents.</summary>
public class AgentMessageDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string? FromPublicKey { get; set; }
    public string ToAgentUrl { get; set; } = string.Empty;
    public Guid ConversationId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public DateTime SentAt { get; set; }
    public string? Signature { get; set; }
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}

/// <summary>Tells a sender that its messages in these conversations were read.</summary>
public class ReadReceiptDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// The list defaults to empty, so a receipt without this field names no conversation.
    /// </summary>
    public List<Guid> ConversationIds { get; set; } = new();
}
