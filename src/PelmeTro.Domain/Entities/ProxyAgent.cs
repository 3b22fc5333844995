using PelmeTro.Contracts;
using PelmeTro.Domain.Models;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

/// <summary>A local agent's relationship with a remote agent.</summary>
public class ProxyAgent
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public ProxyStatus Status { get; set; }
    public Cybercard? CybercardCache { get; set; }
    public RelationType? RelationType { get; set; }

    /// <summary>Relation type the peer asked for and that waits for an answer.</summary>
    public RelationType? PendingRelationType { get; set; }

    /// <summary>The peer's proxy id for this relationship.</summary>
    public Guid? RemoteProxyId { get; set; }

    public DateTime CreatedAt { get; set; }
}
