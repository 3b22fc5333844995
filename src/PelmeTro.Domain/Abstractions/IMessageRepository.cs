using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Direct messages of local agents, with their outbox state.</summary>
public interface IMessageRepository
{
    Task AddAsync(MailboxMessage message, CancellationToken ct = default);
    Task UpdateAsync(MailboxMessage message, CancellationToken ct = default);
    Task<MailboxMessage?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>A page of the agent's messages, newest first.</summary>
    Task<IReadOnlyList<MailboxMessage>> GetByAgentIdAsync(Guid agentId, int skip, int take, CancellationToken ct = default);

    Task<IReadOnlyList<MailboxMessage>> GetUnreadByAgentIdAsync(Guid agentId, CancellationToken ct = default);
    Task<int> CountUnreadAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>The agent's messages with one contact, oldest first.</summary>
    Task<IReadOnlyList<MailboxMessage>> GetByProxyIdAsync(Guid agentId, Guid proxyId, CancellationToken ct = default);

    Task MarkAsReadAsync(Guid id, CancellationToken ct = default);

    /// <summary>The agent's outgoing messages that ended Delivered or Failed since <paramref name="since"/>.</summary>
    Task<IReadOnlyList<MailboxMessage>> GetRecentDeliveredOrFailedAsync(Guid agentId, DateTime since, CancellationToken ct = default);

    /// <summary>Outgoing Pending messages whose retry is due, soonest first.</summary>
    Task<IReadOnlyList<MailboxMessage>> GetPendingForDeliveryAsync(int batchSize, CancellationToken ct = default);

    /// <summary>Outgoing Pending messages to one target, due or not, oldest first.</summary>
    Task<IReadOnlyList<MailboxMessage>> GetPendingByTargetUrlAsync(string targetUrl, int batchSize, CancellationToken ct = default);
}
