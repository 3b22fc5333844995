using PelmeTro.Contracts;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Sends a handshake answer to the inviting agent.</summary>
public interface IHandshakeResponseSender
{
    Task SendResponseAsync(string targetAgentUrl, AgentResponseCallbackDto response, CancellationToken ct = default);
}
