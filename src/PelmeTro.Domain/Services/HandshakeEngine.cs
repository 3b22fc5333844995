/*
 * Processes handshake messages from remote agents and turns them into changes on the local agents'
 * proxy records. An invite is checked in order: the target agent, then the inviter's signature,
 * then any existing proxy. It is then stored as a Pending proxy whose card caches the inviter's
 * public key. A later answer finds a Pending proxy by the responder's URL and is verified with the
 * key cached there before it settles the status. Relation type requests, relation type answers and
 * URL moves update proxies found through the agent and proxy repositories. Both signing and
 * verifying build their text with the same '|'-joining and UTC timestamp helpers.
 */
using System.Globalization;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Services;

/// <summary>Outcome of a received handshake invite.</summary>
public enum ReceiveInviteStatus
{
    /// <summary>
    /// Each Receive method reports its outcome through one of these enums plus an optional message
    /// instead of throwing.
    /// </summary>
    Accepted,
    TargetNotFound,
    InvalidSignature,
    BlockedByRelationship,
    AlreadyExists,
    ProxyConflict
}

/// <summary>Outcome of a received handshake answer.</summary>
public enum ReceiveResponseStatus
{
    Success,
    ProxyNotFound,
    InvalidProxyId,
    InvalidSignature
}

/// <summary>Outcome of a received relation type request.</summary>
public enum RelationRequestStatus
{
    Success,
    NotFound
}

/// <summary>Outcome of a received relation type answer.</summary>
public enum RelationResponseStatus
{
    Success,
    NotFound
}

/// <summary>Result of <see cref="HandshakeEngine.ReceiveInviteAsync"/>; ProxyId is the local proxy.</summary>
public readonly record struct ReceiveInviteResult(ReceiveInviteStatus Status, Guid? ProxyId = null, string? Message = null);

/// <summary>Result of <see cref="HandshakeEngine.ReceiveResponseAsync"/>.</summary>
public readonly record struct ReceiveResponseResult(ReceiveResponseStatus Status, string? Message = null);

/// <summary>Result of <see cref="HandshakeEngine.ReceiveRelationRequestAsync"/>.</summary>
public readonly record struct RelationRequestResult(RelationRequestStatus Status, string? Message = null);

/// <summary>Result of <see cref="HandshakeEngine.ReceiveRelationResponseAsync"/>.</summary>
public readonly record struct RelationResponseResult(RelationResponseStatus Status, string? Message = null);

/// <summary>
/// Receiving side of the relationship handshake: invites, answers, relation type changes and URI moves.
/// </summary>
public sealed class HandshakeEngine
{
    /// <summary>
    /// Only injected dependencies are held, so the engine keeps no state between calls and every
    /// change goes through the repositories.
    /// </summary>
    private readonly IAgentRepository _agents;
    private readonly IProxyRepository _proxies;
    private readonly ICryptoService _crypto;

    public HandshakeEngine(IAgentRepository agents, IProxyRepository proxies, ICryptoService crypto)
    {
        _agents = agents;
        _proxies = proxies;
        _crypto = crypto;
    }

    /// <summary>Stores a Pending proxy for the inviter on the target agent, unless a relationship forbids it.</summary>
    public async Task<ReceiveInviteResult> ReceiveInviteAsync(AgentInviteCallbackDto invite, CancellationToken ct = default)
    {
        // The target is looked up before the signature is checked, so an invite to an unknown
        // agent is reported as TargetNotFound even when it carries no signature.
        var target = await _agents.GetByUrlAsync(invite.ToAgentUrl, ct);
        if (target is null)
            return new(ReceiveInviteStatus.TargetNotFound, Message: $"Agent '{invite.ToAgentUrl}' not found");

        // The inviter signs its own URL, the target URL and the timestamp joined by '|', and the
        // key used to verify comes from the invite itself. A missing signature or key fails before
        // Verify is called.
        if (string.IsNullOrWhiteSpace(invite.Signature) || string.IsNullOrWhiteSpace(invite.FromPublicKey)
            || !_crypto.Verify(string.Join('|', invite.FromAgentUrl, invite.ToAgentUrl, Stamp(invite.Timestamp)),
                invite.Signature, invite.FromPublicKey))
            return new(ReceiveInviteStatus.InvalidSignature, Message: "Invalid invite signature");

        var proxy = await _proxies.GetByAgentAndTargetAsync(target.Id, invite.FromAgentUrl, ct);
        // A null proxy and a Deactivated proxy match no case and fall through to be stored as
        // Pending. Trusted and Untrusted proxies return the existing proxy id.
        switch (proxy?.Status)
        {
            case ProxyStatus.Blocked:
                return new(ReceiveInviteStatus.BlockedByRelationship, Message: "Relationship is blocked");
            case ProxyStatus.Trusted or ProxyStatus.Untrusted:
                return new(ReceiveInviteStatus.AlreadyExists, proxy.Id, "Relationship already exists");
            case ProxyStatus.Pending:
                return new(ReceiveInviteStatus.ProxyConflict, Message: "Invite already pending");
        }

        // isNew must be read before ??= replaces a null proxy, because it decides between AddAsync
        // and UpdateAsync for the same object.
        var isNew = proxy is null;
        proxy ??= new ProxyAgent { Id = Guid.NewGuid(), AgentId = target.Id, CreatedAt = DateTime.UtcNow };
        proxy.AgentUrl = invite.FromAgentUrl;
        proxy.Status = ProxyStatus.Pending;
        // The card replaces any earlier one, so the key stored is the one that just verified this
        // invite.
        proxy.CybercardCache = new Cybercard
        {
            AgentUrl = invite.FromAgentUrl,
            PrincipalName = invite.FromAgentName,
            PublicKey = invite.FromPublicKey,
        };

        if (isNew) await _proxies.AddAsync(proxy, ct);
        else await _proxies.UpdateAsync(proxy, ct);

        return new(ReceiveInviteStatus.Accepted, proxy.Id);
    }

    /// <summary>Applies the peer's answer to the Pending proxy that invited it.</summary>
    public async Task<ReceiveResponseResult> ReceiveResponseAsync(AgentResponseCallbackDto response, CancellationToken ct = default)
    {
        // Guid.Empty is refused first, because a confirm copies this id into RemoteProxyId.
        if (response.ProxyId == Guid.Empty)
            return new(ReceiveResponseStatus.InvalidProxyId, "ProxyId is required");

        // Pending proxies of every local agent that point at the responder's URL are searched, and
        // the first match is taken. TargetAgentUrl names the responder here, not the local agent.
        var proxy = (await _proxies.GetByTargetUrlAsync(response.TargetAgentUrl, ct))
            .FirstOrDefault(p => p.Status == ProxyStatus.Pending);
        if (proxy is null)
            return new(ReceiveResponseStatus.ProxyNotFound, $"No pending invite to '{response.TargetAgentUrl}'");

        // The signature covers proxy id, decision, target URL and stamp, and it is checked against
        // the public key cached on the Pending proxy.
        if (string.IsNullOrWhiteSpace(response.Signature)
            || !_crypto.Verify(ResponseData(response), response.Signature, proxy.CybercardCache?.PublicKey ?? string.Empty))
            return new(ReceiveResponseStatus.InvalidSignature, "Invalid response signature");

        // Only the exact, case-sensitive strings "confirm" and "block" are recognised; any other
        // decision, such as "decline", deactivates the proxy.
        switch (response.Decision)
        {
            case "confirm":
                proxy.Status = ProxyStatus.Trusted;
                proxy.RelationType = response.RelationType;
                // The id sent in the answer is the responder's own proxy, and it is kept here as
                // RemoteProxyId.
                proxy.RemoteProxyId = response.ProxyId;
                break;
            case "block":
                proxy.Status = ProxyStatus.Blocked;
                break;
            default:
                proxy.Status = ProxyStatus.Deactivated;
                break;
        }

        await _proxies.UpdateAsync(proxy, ct);
        return new(ReceiveResponseStatus.Success);
    }

    /// <summary>Signs an answer with the private key of the local agent at its TargetAgentUrl, when it has one.</summary>
    public async Task SignResponseAsync(AgentResponseCallbackDto response, CancellationToken ct = default)
    {
        // The responder signs with the key of the local agent whose URL is TargetAgentUrl. If that
        // agent or key is missing, Signature is left as it was, and a receiver refuses an answer
        // whose signature is empty.
        var agent = await _agents.GetByUrlAsync(response.TargetAgentUrl, ct);
        if (!string.IsNullOrWhiteSpace(agent?.PrivateKeyEncrypted))
            response.Signature = _crypto.Sign(ResponseData(response), agent.PrivateKeyEncrypted);
    }

    /// <summary>Stores the relation type the peer asks for as pending.</summary>
    public async Task<RelationRequestResult> ReceiveRelationRequestAsync(RelationRequestCallbackDto request, CancellationToken ct = default)
    {
        // ToAgentUrl names the local agent and FromAgentUrl the remote one; the lookup returns
        // null when either is unknown.
        var proxy = await FindProxyAsync(request.ToAgentUrl, request.FromAgentUrl, ct);
        if (proxy is null)
            return new(RelationRequestStatus.NotFound, $"No relationship with '{request.FromAgentUrl}'");

        // Only the pending slot changes here, and RelationType is left untouched.
        proxy.PendingRelationType = request.RelationType;
        await _proxies.UpdateAsync(proxy, ct);
        return new(RelationRequestStatus.Success);
    }

    /// <summary>Sets the relation type the peer confirmed.</summary>
    public async Task<RelationResponseResult> ReceiveRelationResponseAsync(RelationResponseCallbackDto response, CancellationToken ct = default)
    {
        var proxy = await FindProxyAsync(response.ToAgentUrl, response.FromAgentUrl, ct);
        if (proxy is null)
            return new(RelationResponseStatus.NotFound, $"No relationship with '{response.FromAgentUrl}'");

        // A decision other than "confirm" still returns Success but writes nothing.
        // PendingRelationType is not cleared on either path.
        if (response.Decision == "confirm")
        {
            proxy.RelationType = response.RelationType;
            await _proxies.UpdateAsync(proxy, ct);
        }

        return new(RelationResponseStatus.Success);
    }

    /// <summary>Points every proxy at the old URL to the new one; returns how many moved.</summary>
    public async Task<int> ApplyUriChangeAsync(AgentUriChangeDto change, CancellationToken ct = default)
    {
        // Proxies of every local agent that point at the old URL move, and each cached card's URL
        // is set to match. When none are found, nothing is written and 0 is returned.
        var proxies = await _proxies.GetByTargetUrlAsync(change.OldAgentUrl, ct);
        foreach (var proxy in proxies)
        {
            proxy.AgentUrl = change.NewAgentUrl;
            if (proxy.CybercardCache is not null) proxy.CybercardCache.AgentUrl = change.NewAgentUrl;
            await _proxies.UpdateAsync(proxy, ct);
        }

        return proxies.Count;
    }

    /// <summary>
    /// The local agent is resolved by URL first, so a proxy can only be found through an agent this
    /// node knows.
    /// </summary>
    private async Task<ProxyAgent?> FindProxyAsync(string localAgentUrl, string remoteAgentUrl, CancellationToken ct)
    {
        var agent = await _agents.GetByUrlAsync(localAgentUrl, ct);
        return agent is null ? null : await _proxies.GetByAgentAndTargetAsync(agent.Id, remoteAgentUrl, ct);
    }

    /// <summary>
    /// Signing and verifying both build their text here, e.g.
    /// "{ProxyId}|confirm|{TargetAgentUrl}|{stamp}" with the Guid in its default hyphenated form,
    /// so the field order and format must stay identical for both.
    /// </summary>
    private static string ResponseData(AgentResponseCallbackDto r)
        => string.Join('|', r.ProxyId, r.Decision, r.TargetAgentUrl, Stamp(r.Timestamp));

    /// <summary>
    /// Converting to UTC before the round-trip "O" format makes a Local-kind value and its UTC
    /// equivalent yield the same text ending in "Z", so signer and verifier agree.
    /// </summary>
    private static string Stamp(DateTime timestamp) => timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
