using PelmeTro.Communication.Models;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Cross-endpoint sender for room-protocol messages. Targets an absolute URL
/// (resolved from a room participant's <c>AgentUrl</c>) rather than going
/// through the messaging proxy — the room protocol has no proxy relay yet.
/// </summary>
public interface IRoomA2ASender
{
    /// <summary>
    /// Invite is the only send that returns a success flag. Every other send returns a plain Task,
    /// so a failed delivery cannot be detected from its result.
    /// </summary>
    Task<bool> SendInviteAsync(string targetUrl, RoomInviteA2ADto dto, CancellationToken ct = default);
    Task SendInviteResponseAsync(string targetUrl, RoomInviteResponseA2ADto dto, CancellationToken ct = default);
    Task SendMemberAddedAsync(string targetUrl, RoomMemberAddedA2ADto dto, CancellationToken ct = default);
    Task SendMessageAsync(string targetUrl, RoomMessageA2ADto dto, CancellationToken ct = default);
    Task SendRemoveAsync(string targetUrl, RoomRemoveA2ADto dto, CancellationToken ct = default);
    Task SendDeleteAsync(string targetUrl, RoomDeleteA2ADto dto, CancellationToken ct = default);
    Task SendLeaveAsync(string targetUrl, RoomLeaveA2ADto dto, CancellationToken ct = default);
    /// <summary>
    /// History and presence are request/response pairs. The reply goes out as a separate send, not
    /// as the return value of the request.
    /// </summary>
    Task SendHistoryRequestAsync(string targetUrl, RoomHistoryRequestA2ADto dto, CancellationToken ct = default);
    Task SendHistoryResponseAsync(string targetUrl, RoomHistoryResponseA2ADto dto, CancellationToken ct = default);
    Task SendPresenceRequestAsync(string targetUrl, RoomPresenceRequestA2ADto dto, CancellationToken ct = default);
    Task SendPresenceResponseAsync(string targetUrl, RoomPresenceResponseA2ADto dto, CancellationToken ct = default);
}
