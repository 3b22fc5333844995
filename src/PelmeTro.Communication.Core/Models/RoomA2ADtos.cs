/*
 * Data shapes for room traffic between agents: invites with an optional roster, invite answers,
 * member additions, messages with optional attachment details, removals, deletions, departures,
 * history requests and answers, and presence requests and answers. Each one carries the room's
 * Guid RoomId and names agents by URL string, and none of them holds logic. Non-nullable string
 * properties start empty, so a payload that lacks them yields "" rather than null, while a missing
 * RoomId stays Guid.Empty.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Models;

/// <summary>A room member as listed in an invite's roster.</summary>
public class RoomParticipantInfoDto
{
    /// <summary>
    /// Each roster entry carries the member's name, role, type and confirmation flag alongside its
    /// URL.
    /// </summary>
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public bool IsConfirmed { get; set; }
    public string AgentType { get; set; } = string.Empty;
}

public class RoomInviteA2ADto
{
    public Guid RoomId { get; set; }
    public string RoomName { get; set; } = string.Empty;
    public string OwnerAgentUrl { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// Participants is nullable, so an invite may arrive without a roster, and a receiver has to
    /// handle null as well as an empty list.
    /// </summary>
    public List<RoomParticipantInfoDto>? Participants { get; set; }
}

public class RoomInviteResponseA2ADto
{
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public bool Accepted { get; set; }
}

public class RoomMemberAddedA2ADto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public string AgentName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string AgentType { get; set; } = string.Empty;
}

public class RoomMessageA2ADto
{
    public Guid RoomId { get; set; }
    public Guid MessageId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    /// <summary>
    /// The attachment fields are optional and can each be null on their own. IsImage is a plain
    /// bool that defaults to false.
    /// </summary>
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}

public class RoomRemoveA2ADto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
}

public class RoomDeleteA2ADto
{
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
}

public class RoomLeaveA2ADto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
}

public class RoomHistoryRequestA2ADto
{
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
}

public class RoomHistoryResponseA2ADto
{
    public Guid RoomId { get; set; }
    /// <summary>
    /// Messages starts as an empty list, so a response with no history serialises as an empty array
    /// rather than null.
    /// </summary>
    public List<RoomMessageA2ADto> Messages { get; set; } = new();
}

public class RoomPresenceRequestA2ADto
{
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string AgentType { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
}

public class RoomPresenceResponseA2ADto
{
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string AgentType { get; set; } = string.Empty;
}
