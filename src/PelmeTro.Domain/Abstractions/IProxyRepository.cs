using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Relationships of local agents with remote agents.</summary>
public interface IProxyRepository
{
    Task<ProxyAgent?> GetByAgentAndTargetAsync(Guid agentId, string targetAgentUrl, CancellationToken ct = default);
    Task<IReadOnlyList<ProxyAgent>> GetByAgentIdAsync(Guid agentId, int skip, int take, CancellationToken ct = default);

    /// <summary>Every local agent's proxy pointing at <paramref name="targetAgentUrl"/>.</summary>
    Task<IReadOnlyList<ProxyAgent>> GetByTargetUrlAsync(string targetAgentUrl, CancellationToken ct = default);

    Task AddAsync(ProxyAgent proxy, CancellationToken ct = default);
    Task UpdateAsync(ProxyAgent proxy, CancellationToken ct = default);
}
