/*
 * Keeps proxy records, each tying a local agent Id to a remote agent URL, in a concurrent
 * dictionary keyed by proxy Id; every lookup scans all values.
 */
using System.Collections.Concurrent;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.InMemory;

/// <summary>Thread-safe in-memory <see cref="IProxyRepository"/>; data lives until the process ends.</summary>
public sealed class InMemoryProxyRepository : IProxyRepository
{
    private readonly ConcurrentDictionary<Guid, ProxyAgent> _proxies = new();

    /// <summary>
    /// Returns the first match by exact URL; nothing here stops a second proxy with the same agent
    /// and target from being stored.
    /// </summary>
    public Task<ProxyAgent?> GetByAgentAndTargetAsync(Guid agentId, string targetAgentUrl, CancellationToken ct = default)
        => Task.FromResult(_proxies.Values.FirstOrDefault(p => p.AgentId == agentId && p.AgentUrl == targetAgentUrl));

    /// <summary>
    /// Sorted by CreatedAt ascending before paging, so page boundaries follow creation order.
    /// </summary>
    public Task<IReadOnlyList<ProxyAgent>> GetByAgentIdAsync(Guid agentId, int skip, int take, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ProxyAgent>>(
            _proxies.Values.Where(p => p.AgentId == agentId).OrderBy(p => p.CreatedAt).Skip(skip).Take(take).ToList());

    /// <summary>
    /// Spans every local agent: each proxy pointing at the URL is returned, unordered.
    /// </summary>
    public Task<IReadOnlyList<ProxyAgent>> GetByTargetUrlAsync(string targetAgentUrl, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ProxyAgent>>(_proxies.Values.Where(p => p.AgentUrl == targetAgentUrl).ToList());

    /// <summary>
    /// Add is the same upsert by Id as update.
    /// </summary>
    public Task AddAsync(ProxyAgent proxy, CancellationToken ct = default) => UpdateAsync(proxy, ct);

    public Task UpdateAsync(ProxyAgent proxy, CancellationToken ct = default)
    {
        _proxies[proxy.Id] = proxy;
        return Task.CompletedTask;
    }
}
