using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Contracts;
using PelmeTro.Contracts.A2A;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Tests;

/// <summary>
/// End-to-end messaging between in-memory nodes. A push only reaches a node whose host is in the
/// shared network dictionary.
/// </summary>
public class DirectMessageTests
{
    /// <summary>
    /// No node is registered for this host, so every push to it fails.
    /// </summary>
    private const string Unreachable = "http://gone.test/agents/zed/invoke";

    /// <summary>
    /// Both nodes share one network dictionary. The optional service setup applies to node a only.
    /// Each agent gets a proxy to the other, so either side can send.
    /// </summary>
    private static async Task<(TestNode A, TestNode B, Agent Alice, Agent Bob)> PairAsync(Action<IServiceCollection>? configure = null)
    {
        var network = new Dictionary<string, TestNode>();
        var a = new TestNode("a.test", network, configure);
        var b = new TestNode("b.test", network);
        var alice = await a.AddAgentAsync("alice");
        var bob = await b.AddAgentAsync("bob");
        await a.AddProxyAsync(alice, bob);
        await b.AddProxyAsync(bob, alice);
        return (a, b, alice, bob);
    }

    private static Task<MessageResponseDto> SendAsync(TestNode node, Agent from, string to, string content = "hi")
        => node.Get<ICommunicator>().SendAsync(from.Id, new SendMessageRequestDto { ToAgentUrl = to, Content = content });

    [Fact]
    public async Task SendDeliversASignedMessageThatTheReceiverStores()
    {
        var (a, b, alice, bob) = await PairAsync();

        var sent = await SendAsync(a, alice, bob.AgentUrl, "hello bob");

        Assert.Equal(DeliveryStatus.Delivered, sent.DeliveryStatus);
        Assert.False(sent.PendingDelivery);
        var received = Assert.Single(await b.Get<ICommunicator>().GetUnreadAsync(bob.Id));
        Assert.Equal("hello bob", received.Content);
        Assert.Equal(sent.ConversationId, received.ConversationId);
        // The receiver stores the sender's signature unchanged, so both copies carry the same
        // value.
        Assert.Equal(sent.Signature, received.Signature);
        Assert.NotNull(sent.Signature);
    }

    [Fact]
    public async Task SendAnswersNullForAnUnknownSenderOrContact()
    {
        var (a, _, alice, bob) = await PairAsync();
        var communicator = a.Get<ICommunicator>();

        // The first call has an unknown sender id. The second names a recipient the sender has no
        // proxy for. Both answer null rather than throwing.
        Assert.Null(await communicator.SendAsync(Guid.NewGuid(), new SendMessageRequestDto { ToAgentUrl = bob.AgentUrl }));
        Assert.Null(await communicator.SendAsync(alice.Id, new SendMessageRequestDto { ToAgentUrl = "http://b.test/agents/other/invoke" }));
    }

    [Fact]
    public async Task AnUnsignedMessageOrOneSignedWithAnotherKeyIsRefused()
    {
        var (a, b, alice, bob) = await PairAsync();
        // With an unusable private key no signature is produced. The message is kept as Pending
        // with a null signature, not rejected outright.
        alice.PrivateKeyEncrypted = "not a key";
        // The impostor reuses alice's URL on the same host but has its own key. Bob checks against
        // the key he stored for alice, so the forged message is refused and stays Pending.
        var impostor = new TestNode(a.Host, a.Network);
        var fakeAlice = await impostor.AddAgentAsync("alice");
        await impostor.AddProxyAsync(fakeAlice, bob);

        var unsigned = await SendAsync(a, alice, bob.AgentUrl);
        var forged = await SendAsync(impostor, fakeAlice, bob.AgentUrl);

        Assert.Equal((DeliveryStatus.Pending, (string?)null), (unsigned.DeliveryStatus, unsigned.Signature));
        Assert.Equal(alice.AgentUrl, fakeAlice.AgentUrl);
        Assert.Equal(DeliveryStatus.Pending, forged.DeliveryStatus);
        Assert.Empty(await b.Get<ICommunicator>().GetUnreadAsync(bob.Id));
    }

    [Fact]
    public async Task SendQueuesWhenThePushFailsOrTheRecipientCannotBeResolved()
    {
        var (a, _, alice, bob) = await PairAsync();
        // This URL lacks the invoke suffix, so it is treated as one that cannot be resolved. It is
        // queued like a failed push.
        var notInvoke = new Agent { AgentUrl = "http://b.test/agents/bob", Name = "bob" };
        await a.AddProxyAsync(alice, new Agent { AgentUrl = Unreachable });
        await a.AddProxyAsync(alice, notInvoke);

        foreach (var sent in new[] { await SendAsync(a, alice, Unreachable), await SendAsync(a, alice, notInvoke.AgentUrl) })
        {
            Assert.Equal(DeliveryStatus.Pending, sent.DeliveryStatus);
            Assert.True(sent.PendingDelivery);
            Assert.True(sent.WasDelayed);
            var stored = await a.Get<IMessageRepository>().GetByIdAsync(sent.Id);
            // Queued messages get a retry time in the future, so the worker does not pick them up
            // at once.
            Assert.True(stored!.NextRetryAt > DateTime.UtcNow);
        }
    }

    [Fact]
    public async Task ReceiveStoresAndAddsAnUntrustedContactForAStranger()
    {
        var (_, b, _, bob) = await PairAsync();
        // Node c shares b's network, but bob has no proxy for carol. Receiving her message creates
        // an Untrusted proxy whose cached card comes from the message.
        var c = new TestNode("c.test", b.Network);
        var carol = await c.AddAgentAsync("carol");
        await c.AddProxyAsync(carol, bob);

        var sent = await SendAsync(c, carol, bob.AgentUrl, "hey");

        var stored = Assert.Single(await b.Get<ICommunicator>().GetMessagesAsync(bob.Id, 0, 10));
        Assert.Equal((DeliveryStatus.Delivered, "hey"), (sent.DeliveryStatus, stored.Content));
        var proxy = await b.Get<IProxyRepository>().GetByAgentAndTargetAsync(bob.Id, carol.AgentUrl);
        Assert.Equal(ProxyStatus.Untrusted, proxy!.Status);
        Assert.Equal("carol", proxy.CybercardCache!.PrincipalName);
    }

    [Theory]
    [InlineData(ProxyStatus.Blocked, "Relationship with 'http://c.test/agents/carol/invoke' is blocked")]
    [InlineData(ProxyStatus.Pending, "Relationship with 'http://c.test/agents/carol/invoke' is pending")]
    [InlineData(ProxyStatus.Trusted, "Invalid message signature")]
    public async Task ReceiveRefusesABlockedOrPendingSenderAndAForgedSignature(ProxyStatus status, string error)
    {
        var (_, b, _, bob) = await PairAsync();
        // Carol's node is off the network. Only her keys are needed to build the request by hand.
        var carol = await new TestNode("c.test").AddAgentAsync("carol");
        await b.AddProxyAsync(bob, carol, status);
        // The signature covers "original" while the content is "changed". A Blocked or Pending
        // relationship is refused before the signature is checked, as the error texts show.
        var forged = new AgentMessageDto
        {
            FromAgentUrl = carol.AgentUrl, FromPublicKey = carol.PublicKey, ToAgentUrl = bob.AgentUrl, Content = "changed",
            Signature = b.Get<ICryptoService>().Sign("original", carol.PrivateKeyEncrypted!),
        };

        var result = await b.HandleAsync(A2ARequestTypes.MessageRelay, JsonSerializer.Serialize(forged, ContractJson.Options));

        Assert.Equal(AgentRequestStatus.BadRequest, result.Status);
        Assert.Equal(error, result.Error);
        Assert.Empty(await b.Get<ICommunicator>().GetMessagesAsync(bob.Id, 0, 10));
    }

    [Fact]
    public async Task ReceiveForAnUnknownAgentIsNotFound()
    {
        var (_, b, alice, _) = await PairAsync();
        // The message is unsigned, yet the answer is NotFound. The recipient lookup therefore
        // comes before the signature check.
        var message = new AgentMessageDto { FromAgentUrl = alice.AgentUrl, ToAgentUrl = "http://b.test/agents/nobody/invoke" };

        var result = await b.HandleAsync(A2ARequestTypes.MessageRelay, JsonSerializer.Serialize(message, ContractJson.Options));

        Assert.Equal(AgentRequestStatus.NotFound, result.Status);
    }

    [Fact]
    public async Task ReadingAMessageMarksTheSendersCopyReadThroughAReceipt()
    {
        var (a, b, alice, bob) = await PairAsync();
        var sent = await SendAsync(a, alice, bob.AgentUrl);
        var second = await SendAsync(a, alice, bob.AgentUrl);
        var bobs = b.Get<ICommunicator>();
        var copy = (await bobs.GetUnreadAsync(bob.Id)).Single(m => m.ConversationId == sent.ConversationId);

        // Marking bob's copy read sends a receipt that marks alice's copy read too. The second
        // receipt is applied directly and reports one updated message.
        await bobs.MarkReadAsync(bob.Id, [copy.Id], alice.AgentUrl);
        var receipt = new ReadReceiptDto { FromAgentUrl = bob.AgentUrl, ToAgentUrl = alice.AgentUrl, ConversationIds = [second.ConversationId] };
        var applied = await a.HandleAsync(A2ARequestTypes.ReadReceipt, JsonSerializer.Serialize(receipt, ContractJson.Options));

        Assert.True((await b.Get<IMessageRepository>().GetByIdAsync(copy.Id))!.IsRead);
        Assert.True((await a.Get<IMessageRepository>().GetByIdAsync(sent.Id))!.IsRead);
        Assert.Equal("{\"updated\":1}", applied.Body);
        // Bob's copy of the second message stays unread, because only alice's side got that
        // receipt.
        Assert.Equal(1, await bobs.GetUnreadCountAsync(bob.Id));
    }

    [Fact]
    public async Task InboxPagesNewestFirstAndListsAContactOldestFirst()
    {
        var (a, b, alice, bob) = await PairAsync();
        foreach (var text in new[] { "one", "two", "three" }) await SendAsync(a, alice, bob.AgentUrl, text);
        var bobs = b.Get<ICommunicator>();
        var proxy = await b.Get<IProxyRepository>().GetByAgentAndTargetAsync(bob.Id, alice.AgentUrl);

        // The inbox page is skip 0, take 2, newest first. The per-contact list runs oldest first.
        var page = await bobs.GetMessagesAsync(bob.Id, 0, 2);
        var withAlice = await bobs.GetMessagesWithProxyAsync(bob.Id, proxy!.Id);

        Assert.Equal(["three", "two"], page.Select(m => m.Content));
        Assert.Equal(["one", "two", "three"], withAlice.Select(m => m.Content));
        Assert.Equal(3, await bobs.GetUnreadCountAsync(bob.Id));
        // Outgoing messages never count as unread for the sender.
        Assert.Equal(0, await a.Get<ICommunicator>().GetUnreadCountAsync(alice.Id));
    }

    [Fact]
    public async Task DialoguesListAcceptedContactsNewestFirst()
    {
        var (a, b, alice, bob) = await PairAsync();
        var bobProxy = await a.Get<IProxyRepository>().GetByAgentAndTargetAsync(alice.Id, bob.AgentUrl);
        // Bob's card has a thumbnail and carol's only a full image. The dialogue falls back to the
        // full image when there is no thumbnail.
        bobProxy!.CybercardCache!.Properties["avatarThumb"] = "thumb.png";
        var carol = await a.AddProxyAsync(alice, new Agent { AgentUrl = "http://c.test/carol/invoke", Name = "carol" }, ProxyStatus.Untrusted);
        carol.CybercardCache!.Properties["avatarFull"] = "full.png";
        // Pending and Blocked contacts are left out of the dialogues, while the Untrusted carol is
        // included.
        await a.AddProxyAsync(alice, new Agent { AgentUrl = "http://c.test/dave/invoke" }, ProxyStatus.Pending);
        await a.AddProxyAsync(alice, new Agent { AgentUrl = "http://c.test/erin/invoke" }, ProxyStatus.Blocked);
        await SendAsync(b, bob, alice.AgentUrl, "from bob");

        var dialogues = await a.Get<ICommunicator>().GetDialoguesAsync(alice.Id);

        // Bob comes first because his contact holds the newest message.
        Assert.Equal(["bob", "carol"], dialogues.Select(d => d.PartnerName));
        Assert.Equal(("thumb.png", "from bob", 1), (dialogues[0].AvatarThumb, dialogues[0].LastMessagePreview, dialogues[0].UnreadCount));
        Assert.Equal("full.png", dialogues[1].AvatarThumb);
    }

    [Fact]
    public async Task WorkerDeliversDueMessagesRetriesByPolicyAndFailsAtTheLimit()
    {
        // Two failures end a message, and each retry waits one minute.
        var (a, b, alice, bob) = await PairAsync(s => s.AddSingleton(new DeliveryRetryOptions
        {
            MaxAttempts = 2,
            Phases = { new() { Attempts = 2, Delay = TimeSpan.FromMinutes(1) } },
        }));
        await a.AddProxyAsync(alice, new Agent { AgentUrl = Unreachable });
        var messages = a.Get<IMessageRepository>();
        // Node b is taken off the network so the first send fails and is queued. It is restored
        // before the worker runs.
        a.Network.Remove(b.Host);
        var late = await messages.GetByIdAsync((await SendAsync(a, alice, bob.AgentUrl, "late")).Id);
        var lost = await messages.GetByIdAsync((await SendAsync(a, alice, Unreachable)).Id);
        // This message's agent id matches no agent, so the worker marks it Failed instead of
        // retrying it.
        var orphan = new MailboxMessage { Id = Guid.NewGuid(), AgentId = Guid.NewGuid(), Direction = MessageDirection.Outgoing, PartnerAgentUrl = bob.AgentUrl };
        await messages.AddAsync(orphan);
        a.Network[b.Host] = b;
        // Forces the queued message due now; otherwise its retry lies a minute ahead and the
        // worker would skip it.
        late!.NextRetryAt = DateTime.UtcNow;
        var worker = a.Get<DeliveryWorker>();

        await worker.ProcessPendingAsync();
        // Each pass for the unreachable target counts one failure. The first leaves it Pending
        // with about a minute's delay. The second reaches the limit of 2 and fails it.
        await worker.ProcessForTargetAsync(Unreachable);
        var firstTry = (lost!.DeliveryStatus, lost.RetryCount, lost.NextRetryAt);
        await worker.ProcessForTargetAsync(Unreachable);

        Assert.Equal((DeliveryStatus.Delivered, (DateTime?)null), (late.DeliveryStatus, late.NextRetryAt));
        Assert.Equal("late", Assert.Single(await b.Get<ICommunicator>().GetUnreadAsync(bob.Id)).Content);
        Assert.Equal(DeliveryStatus.Failed, orphan.DeliveryStatus);
        Assert.Equal(DeliveryStatus.Pending, firstTry.DeliveryStatus);
        Assert.Equal(1, firstTry.RetryCount);
        // The 50-second bound leaves slack for time spent in the test against the one-minute
        // delay.
        Assert.True(firstTry.NextRetryAt > DateTime.UtcNow.AddSeconds(50));
        Assert.Equal((DeliveryStatus.Failed, 2, (DateTime?)null), (lost.DeliveryStatus, lost.RetryCount, lost.NextRetryAt));
    }

    [Fact]
    public async Task MonitorListsFinishedDeliveriesAndRetryRequeuesOnlyFailedOnes()
    {
        // A single failure is enough to fail a message, so one worker pass settles the unreachable
        // one.
        var (a, _, alice, bob) = await PairAsync(s => s.AddSingleton(new DeliveryRetryOptions { MaxAttempts = 1 }));
        await a.AddProxyAsync(alice, new Agent { AgentUrl = Unreachable });
        var since = DateTime.UtcNow;
        var delivered = await SendAsync(a, alice, bob.AgentUrl);
        var failed = await SendAsync(a, alice, Unreachable);
        await a.Get<DeliveryWorker>().ProcessForTargetAsync(Unreachable);
        var communicator = a.Get<ICommunicator>();

        var events = await communicator.GetRecentDeliveryEventsAsync(alice.Id, since);
        // Retrying a delivered message leaves it as it is. Only a failed message goes back to
        // Pending.
        var untouched = await communicator.RetryDeliveryAsync(alice.Id, delivered.Id);
        var retried = await communicator.RetryDeliveryAsync(alice.Id, failed.Id);

        Assert.Equal(new[] { delivered.Id, failed.Id }.Order(), events.Select(e => e.Id).Order());
        Assert.Equal(DeliveryStatus.Delivered, untouched.DeliveryStatus);
        Assert.Equal(DeliveryStatus.Pending, retried.DeliveryStatus);
        Assert.Single(await a.Get<IMessageRepository>().GetPendingForDeliveryAsync(10));
        // Retry answers null when the message does not belong to the given agent.
        Assert.Null(await communicator.RetryDeliveryAsync(Guid.NewGuid(), failed.Id));
    }
}
