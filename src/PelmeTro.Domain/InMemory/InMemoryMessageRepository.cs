/*
 * Holds mailbox messages for every agent in one concurrent dictionary keyed by message Id, and
 * answers each query by filtering its values and copying the result into a list. Two shared
 * filters select incoming unread messages and outgoing pending ones, and the pending filter feeds
 * both delivery queries. MarkAsReadAsync changes the stored object in place, so anyone holding
 * that same instance sees the new read state.
 */
using System.Collections.Concurrent;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.InMemory;

/// <summary>Thread-safe in-memory <see cref="IMessageRepository"/>; data lives until the process ends.</summary>
public sealed class InMemoryMessageRepository : IMessageRepository
{
    private readonly ConcurrentDictionary<Guid, MailboxMessage> _messages = new();

    /// <summary>
    /// Add and update share one upsert, so adding an existing Id replaces that message.
    /// </summary>
    public Task AddAsync(MailboxMessage message, CancellationToken ct = default) => UpdateAsync(message, ct);

    public Task UpdateAsync(MailboxMessage message, CancellationToken ct = default)
    {
        _messages[message.Id] = message;
        return Task.CompletedTask;
    }

    public Task<MailboxMessage?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => Task.FromResult(_messages.GetValueOrDefault(id));

    /// <summary>
    /// Newest first by SentAt, then paged: skip 20 and take 10 give the agent's 21st to 30th newest
    /// messages.
    /// </summary>
    public Task<IReadOnlyList<MailboxMessage>> GetByAgentIdAsync(Guid agentId, int skip, int take, CancellationToken ct = default)
        => List(_messages.Values.Where(m => m.AgentId == agentId).OrderByDescending(m => m.SentAt).Skip(skip).Take(take));

    public Task<IReadOnlyList<MailboxMessage>> GetUnreadByAgentIdAsync(Guid agentId, CancellationToken ct = default)
        => List(Unread(agentId).OrderByDescending(m => m.SentAt));

    public Task<int> CountUnreadAsync(Guid agentId, CancellationToken ct = default)
        => Task.FromResult(Unread(agentId).Count());

    /// <summary>
    /// Unlike the agent listing, one conversation comes back oldest first and without paging.
    /// </summary>
    public Task<IReadOnlyList<MailboxMessage>> GetByProxyIdAsync(Guid agentId, Guid proxyId, CancellationToken ct = default)
        => List(_messages.Values.Where(m => m.AgentId == agentId && m.ProxyId == proxyId).OrderBy(m => m.SentAt));

    public Task MarkAsReadAsync(Guid id, CancellationToken ct = default)
    {
        // An unknown Id is ignored; a known message gets a fresh ReadAt even if it was already
        // read.
        if (_messages.TryGetValue(id, out var message))
        {
            message.IsRead = true;
            message.ReadAt = DateTime.UtcNow;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Outgoing messages that reached Delivered or Failed, timed by LastDeliveryAttempt when set
    /// and by SentAt otherwise; the result has no defined order.
    /// </summary>
    public Task<IReadOnlyList<MailboxMessage>> GetRecentDeliveredOrFailedAsync(Guid agentId, DateTime since, CancellationToken ct = default)
        => List(_messages.Values.Where(m =>
            m.AgentId == agentId &&
            m.Direction == MessageDirection.Outgoing &&
            m.DeliveryStatus is DeliveryStatus.Delivered or DeliveryStatus.Failed &&
            (m.LastDeliveryAttempt ?? m.SentAt) >= since));

    public Task<IReadOnlyList<MailboxMessage>> GetPendingForDeliveryAsync(int batchSize, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // A null NextRetryAt counts as due now and, mapped to DateTime.MinValue, sorts first; at
        // 10:03, messages with null, 10:00 and 10:05 retries yield the null one, then 10:00, while
        // 10:05 waits.
        return List(Pending().Where(m => m.NextRetryAt is null || m.NextRetryAt <= now)
            .OrderBy(m => m.NextRetryAt ?? DateTime.MinValue).Take(batchSize));
    }

    /// <summary>
    /// NextRetryAt is not checked here, so pending messages for the URL are returned oldest sent
    /// first even while a retry time lies ahead.
    /// </summary>
    public Task<IReadOnlyList<MailboxMessage>> GetPendingByTargetUrlAsync(string targetUrl, int batchSize, CancellationToken ct = default)
        => List(Pending().Where(m => m.PartnerAgentUrl == targetUrl).OrderBy(m => m.SentAt).Take(batchSize));

    /// <summary>
    /// Only incoming messages count as unread for the agent.
    /// </summary>
    private IEnumerable<MailboxMessage> Unread(Guid agentId)
        => _messages.Values.Where(m => m.AgentId == agentId && m.Direction == MessageDirection.Incoming && !m.IsRead);

    /// <summary>
    /// Spans all agents; only outgoing messages still in Pending state qualify.
    /// </summary>
    private IEnumerable<MailboxMessage> Pending()
        => _messages.Values.Where(m => m.Direction == MessageDirection.Outgoing && m.DeliveryStatus == DeliveryStatus.Pending);

    private static Task<IReadOnlyList<MailboxMessage>> List(IEnumerable<MailboxMessage> messages)
        => Task.FromResult<IReadOnlyList<MailboxMessage>>(messages.ToList());
}
