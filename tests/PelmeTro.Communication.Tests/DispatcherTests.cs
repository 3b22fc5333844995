/*
 * Drives whole A2A requests through test nodes. Each test builds one or more TestNode instances
 * for a host and adds agents and proxies. It then passes a request type and a JSON payload to
 * HandleAsync and checks the returned AgentRequestResult and the proxy objects. The helpers sign
 * invites and answers in the same '|'-joined format that HandshakeEngine verifies, so the engine's
 * outcomes can be checked as Ok, BadRequest, NotFound and Conflict.
 */
using System.Globalization;
using System.Text.Json;
using PelmeTro.Contracts;
using PelmeTro.Contracts.A2A;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Tests;

public class DispatcherTests
{
    /// <summary>
    /// Payloads are serialised with the shared contract options, so property names come out
    /// camelCase as in every A2A payload.
    /// </summary>
    private static string Json(object payload) => JsonSerializer.Serialize(payload, ContractJson.Options);

    /// <summary>
    /// No UTC conversion happens here. It matches the engine's stamp because callers pass
    /// DateTime.UtcNow, whose round-trip text already ends in "Z".
    /// </summary>
    private static string Stamp(DateTime t) => t.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>An invite from <paramref name="from"/> to <paramref name="to"/>, signed with the inviter's key.</summary>
    private static string SignedInvite(TestNode node, Agent from, Agent to)
    {
        // The signed text is inviter URL, target URL and stamp joined by '|', the order the engine
        // rebuilds, and it is signed with the inviter's private key.
        var now = DateTime.UtcNow;
        return Json(new AgentInviteCallbackDto
        {
            FromAgentUrl = from.AgentUrl, FromAgentName = from.Name, FromPublicKey = from.PublicKey, ToAgentUrl = to.AgentUrl, Timestamp = now,
            Signature = node.Get<ICryptoService>().Sign($"{from.AgentUrl}|{to.AgentUrl}|{Stamp(now)}", from.PrivateKeyEncrypted!),
        });
    }

    [Fact]
    public async Task PingGetInfoAndEchoAnswer()
    {
        var node = new TestNode("b.test");

        // The spaces and upper case in " PING " still yield the pong answer, and the did in each
        // body is "did:" plus the node's host.
        var ping = await node.HandleAsync(" PING ", null);
        var info = await node.HandleAsync("getinfo", null);
        var echo = await node.HandleAsync("echo", "{\"x\":1}");

        Assert.Equal("{\"status\":\"pong\",\"did\":\"did:b.test\"}", ping.Body);
        Assert.Equal("{\"did\":\"did:b.test\",\"name\":\"b.test\"}", info.Body);
        Assert.Equal("{\"x\":1}", echo.Body);
    }

    [Fact]
    public async Task UnknownTypeAndMalformedPayloadAreBadRequests()
    {
        var node = new TestNode("b.test");

        var unknown = await node.HandleAsync("bogus", null);
        // A known type with broken JSON gets an error naming that type's payload, not an
        // unknown-type error.
        var malformed = await node.HandleAsync(A2ARequestTypes.MessageRelay, "{not json");

        Assert.Equal(AgentRequestStatus.BadRequest, unknown.Status);
        Assert.Equal("Unknown request type 'bogus'", unknown.Error);
        Assert.Equal(AgentRequestStatus.BadRequest, malformed.Status);
        Assert.Equal("Invalid message.relay payload", malformed.Error);
    }

    [Fact]
    public async Task SignedInviteStoresPendingProxyOnce()
    {
        var b = new TestNode("b.test");
        var bob = await b.AddAgentAsync("bob");
        // alice lives on a separate node that b never sees; only her URL, name and public key
        // reach b inside the invite.
        var alice = await new TestNode("a.test").AddAgentAsync("alice");
        var invite = SignedInvite(b, alice, bob);

        var first = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, invite);
        // The identical invite sent again finds the Pending proxy the first call stored and comes
        // back as Conflict instead of creating a second proxy.
        var again = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, invite);

        Assert.Equal(AgentRequestStatus.Ok, first.Status);
        var proxy = await b.Get<IProxyRepository>().GetByAgentAndTargetAsync(bob.Id, alice.AgentUrl);
        Assert.Equal(ProxyStatus.Pending, proxy!.Status);
        Assert.Equal("alice", proxy.CybercardCache!.PrincipalName);
        Assert.Contains(proxy.Id.ToString(), first.Body);
        Assert.Equal(AgentRequestStatus.Conflict, again.Status);
    }

    [Fact]
    public async Task InviteIsRefusedForUnknownTargetOrAMissingOrForgedSignature()
    {
        var b = new TestNode("b.test");
        var bob = await b.AddAgentAsync("bob");
        var alice = await new TestNode("a.test").AddAgentAsync("alice");
        // The signature is well-formed base64, but it was not made over this invite with alice's
        // key, so Verify rejects it.
        var invite = new AgentInviteCallbackDto
        {
            FromAgentUrl = alice.AgentUrl, FromPublicKey = alice.PublicKey, ToAgentUrl = bob.AgentUrl,
            Timestamp = DateTime.UtcNow, Signature = Convert.ToBase64String(new byte[256]),
        };

        var forged = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, Json(invite));
        invite.Signature = null;
        var unsigned = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, Json(invite));
        // The unknown-target case keeps the null signature yet gets NotFound, because the target
        // is looked up before the signature is checked.
        invite.ToAgentUrl = "http://b.test/agents/nobody/invoke";
        var unknown = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, Json(invite));

        Assert.Equal(AgentRequestStatus.BadRequest, forged.Status);
        Assert.Equal(AgentRequestStatus.BadRequest, unsigned.Status);
        Assert.Equal(AgentRequestStatus.NotFound, unknown.Status);
    }

    [Fact]
    public async Task InviteAgainstAnExistingRelationship()
    {
        var network = new Dictionary<string, TestNode>();
        // Both nodes share one network dictionary here, because the existing-relationship case
        // expects handling on b to change alice's proxy on node a.
        var a = new TestNode("a.test", network);
        var b = new TestNode("b.test", network);
        var alice = await a.AddAgentAsync("alice");
        var bob = await b.AddAgentAsync("bob");
        var carol = await a.AddAgentAsync("carol");
        var dave = await a.AddAgentAsync("dave");
        // alice already has a Pending proxy toward bob, and bob holds proxies toward alice, carol
        // and dave in three different states, one for each case below.
        var alicePending = await a.AddProxyAsync(alice, bob, ProxyStatus.Pending);
        var bobTrusted = await b.AddProxyAsync(bob, alice);
        var bobBlocked = await b.AddProxyAsync(bob, carol, ProxyStatus.Blocked);
        var bobDeactivated = await b.AddProxyAsync(bob, dave, ProxyStatus.Deactivated);
        string Invite(Agent from) => SignedInvite(b, from, bob);

        var existing = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, Invite(alice));
        var blocked = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, Invite(carol));
        // Traced through the engine: alice meets a Trusted proxy, and carol meets a Blocked one
        // that stays Blocked. dave meets a Deactivated one that is reused, set back to Pending and
        // named in the body.
        var reused = await b.HandleAsync(A2ARequestTypes.HandshakeInvite, Invite(dave));

        // the confirmed side re-sends its confirm, which completes the inviter's pending proxy
        Assert.Equal(AgentRequestStatus.Conflict, existing.Status);
        Assert.Equal(ProxyStatus.Trusted, alicePending.Status);
        Assert.Equal(bobTrusted.Id, alicePending.RemoteProxyId);
        Assert.Equal(AgentRequestStatus.Conflict, blocked.Status);
        Assert.Equal(ProxyStatus.Blocked, bobBlocked.Status);
        Assert.Contains(bobDeactivated.Id.ToString(), reused.Body);
        Assert.Equal(ProxyStatus.Pending, bobDeactivated.Status);
    }

    [Theory]
    [InlineData("confirm", ProxyStatus.Trusted)]
    [InlineData("block", ProxyStatus.Blocked)]
    [InlineData("decline", ProxyStatus.Deactivated)]
    public async Task SignedResponseSettlesThePendingProxy(string decision, ProxyStatus expected)
    {
        var a = new TestNode("a.test");
        var alice = await a.AddAgentAsync("alice");
        var bob = await new TestNode("b.test").AddAgentAsync("bob");
        var proxy = await a.AddProxyAsync(alice, bob, ProxyStatus.Pending);
        // This id is sent as the answer's ProxyId and, on confirm, must end up in RemoteProxyId.
        var peerProxyId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        // The answer is signed with bob's key over proxy id, decision, bob's URL and stamp in that
        // order. The node verifies it with the key cached on alice's Pending proxy.
        var response = new AgentResponseCallbackDto
        {
            ProxyId = peerProxyId, Decision = decision, RelationType = new RelationType("family"),
            Timestamp = now, TargetAgentUrl = bob.AgentUrl,
            Signature = a.Get<ICryptoService>().Sign($"{peerProxyId}|{decision}|{bob.AgentUrl}|{Stamp(now)}", bob.PrivateKeyEncrypted!),
        };

        var result = await a.HandleAsync(A2ARequestTypes.HandshakeResponse, Json(response));

        Assert.Equal(AgentRequestStatus.Ok, result.Status);
        Assert.Equal(expected, proxy.Status);
        // Relation type and remote proxy id are copied only for confirm; block and decline change
        // nothing but the status.
        if (expected == ProxyStatus.Trusted)
        {
            Assert.Equal("family", proxy.RelationType?.Value);
            Assert.Equal(peerProxyId, proxy.RemoteProxyId);
        }
    }

    [Fact]
    public async Task ResponseIsRefusedWithoutProxyIdPendingProxyOrAValidSignature()
    {
        var a = new TestNode("a.test");
        var alice = await a.AddAgentAsync("alice");
        var bob = await new TestNode("b.test").AddAgentAsync("bob");
        // One response is changed step by step, each step passing the check that failed before: no
        // ProxyId, then no Pending proxy, then no signature, then a signature over other text made
        // with the right key.
        var response = new AgentResponseCallbackDto { Decision = "confirm", TargetAgentUrl = bob.AgentUrl, Timestamp = DateTime.UtcNow };

        var noId = await a.HandleAsync(A2ARequestTypes.HandshakeResponse, Json(response));
        response.ProxyId = Guid.NewGuid();
        var noProxy = await a.HandleAsync(A2ARequestTypes.HandshakeResponse, Json(response));
        var proxy = await a.AddProxyAsync(alice, bob, ProxyStatus.Pending);
        var unsigned = await a.HandleAsync(A2ARequestTypes.HandshakeResponse, Json(response));
        response.Signature = a.Get<ICryptoService>().Sign("something else", bob.PrivateKeyEncrypted!);
        var forged = await a.HandleAsync(A2ARequestTypes.HandshakeResponse, Json(response));

        Assert.Equal(AgentRequestStatus.BadRequest, noId.Status);
        Assert.Equal(AgentRequestStatus.NotFound, noProxy.Status);
        Assert.Equal(AgentRequestStatus.BadRequest, unsigned.Status);
        Assert.Equal(AgentRequestStatus.BadRequest, forged.Status);
        Assert.Equal(ProxyStatus.Pending, proxy.Status);
    }

    [Fact]
    public async Task RelationChangesAndUriMoveUpdateTheProxy()
    {
        var a = new TestNode("a.test");
        var alice = await a.AddAgentAsync("alice");
        var bob = await new TestNode("b.test").AddAgentAsync("bob");
        var proxy = await a.AddProxyAsync(alice, bob);
        var family = new RelationType("family");

        // The request only fills PendingRelationType, and the confirming response then sets
        // RelationType on the same proxy.
        var request = await a.HandleAsync(A2ARequestTypes.RelationRequest,
            Json(new RelationRequestCallbackDto { FromAgentUrl = bob.AgentUrl, ToAgentUrl = alice.AgentUrl, RelationType = family }));
        var response = await a.HandleAsync(A2ARequestTypes.RelationResponse,
            Json(new RelationResponseCallbackDto { FromAgentUrl = bob.AgentUrl, ToAgentUrl = alice.AgentUrl, Decision = "confirm", RelationType = family }));
        // A sender with no proxy on alice's side gets NotFound.
        var stranger = await a.HandleAsync(A2ARequestTypes.RelationRequest,
            Json(new RelationRequestCallbackDto { FromAgentUrl = "http://x.test/invoke", ToAgentUrl = alice.AgentUrl, RelationType = family }));
        // The move rewrites every proxy pointing at bob's old URL, here only alice's, and the body
        // reports that count.
        var moved = await a.HandleAsync(A2ARequestTypes.UriChanged,
            Json(new AgentUriChangeDto { OldAgentUrl = bob.AgentUrl, NewAgentUrl = "http://c.test/agents/bob/invoke" }));

        Assert.Equal(AgentRequestStatus.Ok, request.Status);
        Assert.Equal(family, proxy.PendingRelationType);
        Assert.Equal(AgentRequestStatus.Ok, response.Status);
        Assert.Equal(family, proxy.RelationType);
        Assert.Equal(AgentRequestStatus.NotFound, stranger.Status);
        Assert.Contains("1 proxies updated", moved.Body);
        Assert.Equal("http://c.test/agents/bob/invoke", proxy.CybercardCache!.AgentUrl);
        // The cached card's URL moves together with the proxy's own URL, so the two stay equal.
        Assert.Equal(proxy.AgentUrl, proxy.CybercardCache.AgentUrl);
    }
}
