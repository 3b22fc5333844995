/*
 * Holds this node's agents, found by Guid or by agent URL; the lookups return a nullable Agent.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Agents hosted on this node.</summary>
public interface IAgentRepository
{
    Task<Agent?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Agent?> GetByUrlAsync(string agentUrl, CancellationToken ct = default);
    Task AddAsync(Agent agent, CancellationToken ct = default);
}
