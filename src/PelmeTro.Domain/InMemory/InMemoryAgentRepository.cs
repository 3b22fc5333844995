/*
 * Keeps agents in a concurrent dictionary keyed by Id, so a lookup by Id is a direct hit while a
 * lookup by URL scans every stored agent.
 */
using System.Collections.Concurrent;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.InMemory;

/// <summary>Thread-safe in-memory <see cref="IAgentRepository"/>; data lives until the process ends.</summary>
public sealed class InMemoryAgentRepository : IAgentRepository
{
    private readonly ConcurrentDictionary<Guid, Agent> _agents = new();

    public Task<Agent?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => Task.FromResult(_agents.GetValueOrDefault(id));

    /// <summary>
    /// Exact, case-sensitive comparison; if two agents share a URL, the one returned depends on the
    /// dictionary's enumeration order.
    /// </summary>
    public Task<Agent?> GetByUrlAsync(string agentUrl, CancellationToken ct = default)
        => Task.FromResult(_agents.Values.FirstOrDefault(a => a.AgentUrl == agentUrl));

    public Task AddAsync(Agent agent, CancellationToken ct = default)
    {
        // Indexer assignment replaces an agent with the same Id instead of failing.
        _agents[agent.Id] = agent;
        return Task.CompletedTask;
    }
}
