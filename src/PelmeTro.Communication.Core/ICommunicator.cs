using PelmeTro.Communication.Models;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Agent-level messaging facade covering direct messages, read receipts, inbox queries, delivery
/// monitoring and a small room surface. Local operations are keyed by the agent's Guid. The inbound
/// paths, ReceiveAsync and ApplyReadReceiptAsync, take only a DTO, so any identity they need must
/// come from it. A success from SendAsync means the message was persisted, not that it was
/// delivered. Failures surface later through GetRecentDeliveryEventsAsync. CreateRoomAsync and
/// GetRoomsAsync have the same signatures as their IRoomService counterparts.
/// </summary>
public interface ICommunicator
{
    /// <summary>
    /// Accept a message from a local caller (UI, another plugin). Persists,
    /// then delegates the actual wire send to the messaging proxy. If the
    /// proxy queues it (offline target), the caller still gets a success —
    /// the message is durable locally and will be delivered on retry.
    /// </summary>
    Task<MessageResponseDto> SendAsync(
        Guid senderAgentId, SendMessageRequestDto request, CancellationToken ct = default);

    /// <summary>
    /// Handle an inbound message delivered to this agent's comms endpoint
    /// (wrapped by Identity.ReceiveAsync using this agent's identity key).
    /// The receiver is always the target agent itself — the envelope does
    /// not carry a receiver agent id anymore. Persists and returns a result
    /// the proxy uses to decide ack/reject.
    /// </summary>
    Task<ReceiveResult> ReceiveAsync(AgentMessageDto message, CancellationToken ct = default);

    /// <summary>Apply a read-receipt — marks the local message row as read.</summary>
    Task<int> ApplyReadReceiptAsync(ReadReceiptDto receipt, CancellationToken ct = default);

    /// <summary>
    /// Mark a set of messages (already read by the local agent) and notify
    /// the originating sender via read-receipt over A2A.
    /// </summary>
    Task<int> MarkReadAsync(
        Guid agentId,
        IReadOnlyList<Guid> messageIds,
        string senderAgentUrl,
        CancellationToken ct = default);

    /// <summary>Paginated inbox.</summary>
    Task<IReadOnlyList<MessageResponseDto>> GetMessagesAsync(
        Guid agentId, int skip, int take, CancellationToken ct = default);

    /// <summary>Unread inbox.</summary>
    Task<IReadOnlyList<MessageResponseDto>> GetUnreadAsync(
        Guid agentId, CancellationToken ct = default);

    /// <summary>Unread message count.</summary>
    Task<int> GetUnreadCountAsync(
        Guid agentId, CancellationToken ct = default);

    /// <summary>Direct messages between a local agent and a specific remote proxy.</summary>
    Task<IReadOnlyList<MessageResponseDto>> GetMessagesWithProxyAsync(
        Guid agentId, Guid proxyId, CancellationToken ct = default);

    /// <summary>Distinct remote contacts this agent has exchanged direct messages with.</summary>
    Task<IReadOnlyList<DialogueDto>> GetDialoguesAsync(
        Guid agentId, CancellationToken ct = default);

    /// <summary>Recent failed/rejected deliveries for the Communication Monitor panel.</summary>
    Task<IReadOnlyList<MessageResponseDto>> GetRecentDeliveryEventsAsync(
        Guid agentId, DateTime since, CancellationToken ct = default);

    /// <summary>Manual retry of a delivery targeted at this agent.</summary>
    Task<MessageResponseDto> RetryDeliveryAsync(
        Guid agentId, Guid messageId, CancellationToken ct = default);

    // ── Rooms ──

    /// <summary>List rooms visible to this agent (owner + joined).</summary>
    Task<IReadOnlyList<RoomDto>> GetRoomsAsync(
        Guid agentId, CancellationToken ct = default);

    /// <summary>Create a new room owned by this agent.</summary>
    Task<RoomDto> CreateRoomAsync(
        Guid agentId, CreateRoomRequestDto request, CancellationToken ct = default);
}
