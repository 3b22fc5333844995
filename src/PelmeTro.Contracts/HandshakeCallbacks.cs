namespace PelmeTro.Contracts;

/// <summary>Handshake invite sent by an agent to the agent it wants a relationship with.</summary>
public class AgentInviteCallbackDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string? FromPublicKey { get; set; }
    public string ToAgentUrl { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string? Signature { get; set; }
}

/// <summary>Answer to a handshake invite; <see cref="ProxyId"/> is the responder's proxy.</summary>
public class AgentResponseCallbackDto
{
    public Guid ProxyId { get; set; }
    public string Decision { get; set; } = string.Empty;
    public RelationType RelationType { get; set; }
    public DateTime Timestamp { get; set; }
    public string TargetAgentUrl { get; set; } = string.Empty;
    public string? Signature { get; set; }
}

/// <summary>Request to change the relation type of an existing relationship.</summary>
public class RelationRequestCallbackDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
    public RelationType RelationType { get; set; }
}

/// <summary>Answer to a relation type request.</summary>
public class RelationResponseCallbackDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
    public string Decision { get; set; } = string.Empty;
    public RelationType RelationType { get; set; }
}

/// <summary>Notice that an agent moved from one URL to another.</summary>
public class AgentUriChangeDto
{
    public string OldAgentUrl { get; set; } = string.Empty;
    public string NewAgentUrl { get; set; } = string.Empty;
}

/// <summary>Body of an accepted handshake invite.</summary>
public class A2AInviteResponseDto
{
    public string Message { get; set; } = string.Empty;
    public Guid? ProxyId { get; set; }
    public string Status { get; set; } = string.Empty;
}
