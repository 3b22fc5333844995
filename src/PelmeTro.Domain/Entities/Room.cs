/*
 * Entities for group rooms. Room keeps its RoomParticipant rows in a list, while RoomMessage rows
 * point back to their room only by RoomId.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

/// <summary>A group room; a mirrored room has no local owner.</summary>
public class Room
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? OwnerAgentId { get; set; }
    /// <summary>
    /// OwnerAgentId may be null, but the owner is still named here by URL.
    /// </summary>
    public string OwnerAgentUrl { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; }
    public List<RoomParticipant> Participants { get; set; } = new();
}

/// <summary>A member row of a room, with the delivery state of its invite.</summary>
public class RoomParticipant
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// AgentId is nullable, while AgentUrl is always present and is the key that IRoomRepository
    /// uses to find a member.
    /// </summary>
    public Guid? AgentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }
    public bool IsConfirmed { get; set; }
    /// <summary>
    /// These invite-delivery fields work like MailboxMessage's WasDelayed, RetryCount and
    /// NextRetryAt, but for a member's invite.
    /// </summary>
    public bool InviteWasDelayed { get; set; }
    public int InviteRetryCount { get; set; }
    public DateTime? InviteNextRetryAt { get; set; }
}

/// <summary>A message posted in a room.</summary>
public class RoomMessage
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    /// <summary>
    /// ReadAt stays null until MarkMessagesReadAsync sets it for readers other than the sender.
    /// </summary>
    public DateTime? ReadAt { get; set; }
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}
