/*
 * Request and view DTOs for group rooms. The request classes carry what a local agent asks for,
 * with rooms and members addressed by RoomId and agent URL. RoomDto, RoomParticipantDto and
 * RoomMessageDto are what a local agent reads back. UnifiedMessageDto flattens direct and room
 * messages into one shape for a single feed.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Models;

/// <summary>
/// Name is optional, and participants are given by agent URL, so remote agents can be invited.
/// </summary>
public class CreateRoomRequestDto
{
    public string? Name { get; set; }
    public List<string> ParticipantAgentUrls { get; set; } = new();
}

/// <summary>
/// This adds agents to an existing room, all of them by URL.
/// </summary>
public class InviteRoomRequestDto
{
    public Guid RoomId { get; set; }
    public List<string> AgentUrls { get; set; } = new();
}

public class RemoveParticipantRequestDto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
}

/// <summary>
/// The attachment fields match those of AgentMessageDto, so a room post can carry the same file
/// reference as a direct message.
/// </summary>
public class SendRoomMessageRequestDto
{
    public Guid RoomId { get; set; }
    public string Content { get; set; } = string.Empty;
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}

/// <summary>A room as seen by one local agent.</summary>
public class RoomDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Avatar { get; set; } = string.Empty;
    public string OwnerAgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// IsOwner and IsConfirmed depend on which local agent is asking, so the same room can read
    /// differently for two local agents.
    /// </summary>
    public bool IsOwner { get; set; }
    public bool IsConfirmed { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// ParticipantCount is a separate number from the Participants list.
    /// </summary>
    public int ParticipantCount { get; set; }
    public int UnreadCount { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public string? LastMessagePreview { get; set; }
    public List<RoomParticipantDto> Participants { get; set; } = new();
}

/// <summary>A room member with its presence.</summary>
public class RoomParticipantDto
{
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string AgentType { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }
    public bool IsConfirmed { get; set; }
    public DateTime? LastActiveAt { get; set; }
    public DateTime? LastSeen { get; set; }
    /// <summary>
    /// The presence pairs match Agent's IsOnline/LastSeen and IsPrincipalOnline/PrincipalLastSeen
    /// fields.
    /// </summary>
    public bool IsOnline { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}

public class RoomMessageDto
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string? FromAgentAvatarThumb { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    /// <summary>
    /// ReadAt stays null until IRoomRepository.MarkMessagesReadAsync sets it.
    /// </summary>
    public DateTime? ReadAt { get; set; }
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}

/// <summary>An entry of the feed that merges direct and room messages.</summary>
public class UnifiedMessageDto
{
    public UnifiedMessageKind Kind { get; set; }
    public Guid Id { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string? PartnerName { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public bool IsMine { get; set; }
    /// <summary>
    /// ProxyId and RoomId are both nullable, so one entry shape can carry either kind of message.
    /// </summary>
    public Guid? ProxyId { get; set; }
    public Guid? RoomId { get; set; }
    public string? RoomName { get; set; }
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}
