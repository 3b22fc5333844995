using PelmeTro.Communication.Models;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Cross-node sender — pushes an already-persisted message to a target
/// agent's dedicated A2A endpoint, and forwards read-receipts back to
/// the sender's endpoint.
/// </summary>
public interface IA2AMessageSender
{
    /// <summary>
    /// Push a message to a target A2A endpoint. <paramref name="targetAgentUrl"/>
    /// is the fully qualified URL of the receiving agent + its A2A path,
    /// e.g. <c>http://other-node/agent-b-id/communication/incoming</c>.
    /// </summary>
    Task<bool> SendMessageAsync(
        string targetAgentUrl,
        AgentMessageDto message,
        CancellationToken ct = default);

    /// <summary>Forward a read-receipt back to the original sender's /read endpoint.</summary>
    Task SendReadReceiptAsync(
        string targetAgentUrl,
        ReadReceiptDto receipt,
        CancellationToken ct = default);
}
