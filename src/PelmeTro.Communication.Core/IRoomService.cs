using PelmeTro.Communication.Models;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Room lifecycle, messaging and presence. Local operations take the acting agent's id. The Handle*
/// methods take only a DTO, so identity and target room must come from it.
/// </summary>
public interface IRoomService
{
    Task<RoomDto> CreateRoomAsync(Guid ownerAgentId, CreateRoomRequestDto request, CancellationToken ct = default);
    Task<IReadOnlyList<RoomDto>> GetRoomsAsync(Guid agentId, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must check for null before using the room.
    /// </summary>
    Task<RoomDto?> GetRoomAsync(Guid agentId, Guid roomId, CancellationToken ct = default);

    /// <summary>Owner-side: invite a remote participant and notify their A2A endpoint.</summary>
    Task<RoomDto> InviteAsync(Guid ownerAgentId, InviteRoomRequestDto request, CancellationToken ct = default);

    /// <summary>Participant-side: accept a pending invite and notify the owner.</summary>
    Task<RoomDto?> AcceptInviteAsync(Guid agentId, Guid roomId, CancellationToken ct = default);

    /// <summary>Owner-side or self-leave: remove a participant and broadcast to peers.</summary>
    Task<RoomDto?> RemoveParticipantAsync(Guid ownerAgentId, RemoveParticipantRequestDto request, CancellationToken ct = default);

    /// <summary>Participant leaves a room voluntarily and notifies the room host.</summary>
    Task<bool> LeaveAsync(Guid agentId, Guid roomId, CancellationToken ct = default);

    /// <summary>Owner-only: delete a room and tell every participant.</summary>
    Task<bool> DeleteRoomAsync(Guid ownerAgentId, Guid roomId, CancellationToken ct = default);

    /// <summary>
    /// Broadcast a message to the room. Server-side auth: caller must be the room owner or an accepted participant.
    /// </summary>
    Task<RoomMessageDto> SendMessageAsync(Guid agentId, SendRoomMessageRequestDto request, CancellationToken ct = default);

    /// <summary>Read stored messages for a room the agent has access to.</summary>
    Task<IReadOnlyList<RoomMessageDto>> GetMessagesAsync(Guid agentId, Guid roomId, CancellationToken ct = default);

    /// <summary>
    /// Full roster for <paramref name="roomId"/> as seen by <paramref name="agentId"/>:
    /// owner first, then every known participant in creation order. Each entry
    /// carries Online / Unknown / Offline presence computed from
    /// <see cref="IRoomPresenceStore"/> (Unknown = no signal yet — never misreported).
    /// </summary>
    Task<IReadOnlyList<RoomParticipantDto>> GetParticipantsAsync(Guid agentId, Guid roomId, CancellationToken ct = default);

    /// <summary>
    /// Chat-style unified feed across all rooms + direct dialogues the agent has
    /// access to. Each message tagged with kind, senderName, attachments.
    /// Dialogues are grouped into one virtual self-room per counterparty.
    /// </summary>
    Task<IReadOnlyList<UnifiedMessageDto>> GetUnifiedFeedAsync(Guid agentId, CancellationToken ct = default);

    // ── A2A handlers (called by AgentInvokeDispatcher for the room request types) ──

    Task HandleInviteAsync(RoomInviteA2ADto dto, CancellationToken ct = default);
    /// <summary>
    /// Each handler receives the same DTO type that the matching IRoomA2ASender method puts on the
    /// wire. Keep both sides in step when a DTO changes.
    /// </summary>
    Task HandleInviteResponseAsync(RoomInviteResponseA2ADto dto, CancellationToken ct = default);
    Task HandleMemberAddedAsync(RoomMemberAddedA2ADto dto, CancellationToken ct = default);
    Task HandleMessageAsync(RoomMessageA2ADto dto, CancellationToken ct = default);
    Task HandleRemoveAsync(RoomRemoveA2ADto dto, CancellationToken ct = default);
    Task HandleDeleteAsync(RoomDeleteA2ADto dto, CancellationToken ct = default);
    Task HandleLeaveAsync(RoomLeaveA2ADto dto, CancellationToken ct = default);

    /// <summary>Pull missed messages for a room from its owner — local agent initiates.</summary>
    Task RequestHistoryAsync(Guid agentId, Guid roomId, CancellationToken ct = default);
    /// <summary>
    /// The room owner handles the request side, and the requester handles the response.
    /// RequestHistoryAsync starts this exchange.
    /// </summary>
    Task HandleHistoryRequestAsync(RoomHistoryRequestA2ADto dto, CancellationToken ct = default);
    Task HandleHistoryResponseAsync(RoomHistoryResponseA2ADto dto, CancellationToken ct = default);

    /// <summary>
    /// Probe every other participant in <paramref name="roomId"/> — used by the
    /// UI after opening a room so peer "Online" indicators reflect actual
    /// liveness instead of staying in the "Unknown" state forever. Each probe
    /// is fire-and-forget on the wire; the roster refresh happens when the
    /// matching <see cref="HandlePresenceResponseAsync"/> arrives.
    /// </summary>
    Task RefreshPresenceAsync(Guid agentId, Guid roomId, CancellationToken ct = default);

    /// <summary>
    /// The answer to this request moves the prober's roster entry for this agent off Unknown.
    /// RefreshPresenceAsync sends the probes.
    /// </summary>
    Task HandlePresenceRequestAsync(RoomPresenceRequestA2ADto dto, CancellationToken ct = default);
    Task HandlePresenceResponseAsync(RoomPresenceResponseA2ADto dto, CancellationToken ct = default);
}
