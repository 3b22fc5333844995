/*
 * Record of an agent hosted on this node, with its URL, PEM key pair, optional Cybercard and
 * presence flags for the agent and its principal. The example node fills only Id, Name, AgentUrl
 * and both keys.
 */
using PelmeTro.Domain.Models;

namespace PelmeTro.Domain.Entities;

/// <summary>An agent hosted on this node.</summary>
public class Agent
{
    public Guid Id { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AgentType Type { get; set; }
    public string? PublicKey { get; set; }
    public string? PrivateKeyEncrypted { get; set; }
    public Cybercard? Cybercard { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}
