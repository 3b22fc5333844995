/*
 * Tests rooms across three in-memory nodes that share one network dictionary. The tests cover
 * creation and invites, acceptance, messaging, history, presence, leaving, deletion and the
 * unified feed. Removing a host from Network makes it unreachable, which simulates an outage and a
 * missed delivery. Each test builds fresh nodes through NodesAsync. JoinedRoomAsync makes each
 * listed member accept on their own node, so they count as confirmed.
 */
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Tests;

public class RoomTests
{
    private sealed record Nodes(TestNode A, TestNode B, TestNode C, Agent Alice, Agent Bob, Agent Carol);

    /// <summary>Alice on a.test is a trusted contact of Bob on b.test and of Carol on c.test.</summary>
    private static async Task<Nodes> NodesAsync()
    {
        // Sharing one dictionary lets each node's router find the other two.
        var network = new Dictionary<string, TestNode>();
        var (a, b, c) = (new TestNode("a.test", network), new TestNode("b.test", network), new TestNode("c.test", network));
        var (alice, bob, carol) = (await a.AddAgentAsync("alice"), await b.AddAgentAsync("bob"), await c.AddAgentAsync("carol"));
        // Proxies are stored on both nodes of each pair, so Alice and Bob, and Alice and Carol,
        // trust each other both ways. Bob and Carol have no relationship.
        await a.AddProxyAsync(alice, bob);
        await b.AddProxyAsync(bob, alice);
        await a.AddProxyAsync(alice, carol);
        await c.AddProxyAsync(carol, alice);
        return new Nodes(a, b, c, alice, bob, carol);
    }

    /// <summary>Alice's room with the given members, each of whom has accepted.</summary>
    private static async Task<RoomDto> JoinedRoomAsync(Nodes n, params (TestNode Node, Agent Agent)[] members)
    {
        var room = await n.A.Get<IRoomService>().CreateRoomAsync(n.Alice.Id,
            new CreateRoomRequestDto { Name = "Team", ParticipantAgentUrls = members.Select(m => m.Agent.AgentUrl).ToList() });
        // Each member accepts on their own node, using that node's agent id.
        foreach (var (node, agent) in members) await node.Get<IRoomService>().AcceptInviteAsync(agent.Id, room.Id);
        return room;
    }

    /// <summary>
    /// Returns participant URLs in repository order, since the tests compare ordered lists.
    /// </summary>
    private static async Task<List<string>> UrlsAsync(TestNode node, Guid roomId)
        => (await node.Get<IRoomRepository>().GetParticipantsAsync(roomId)).Select(p => p.AgentUrl).ToList();

    [Fact]
    public async Task CreatedRoomInvitesTrustedContactsWhoMirrorTheRoster()
    {
        var n = await NodesAsync();
        // Dave is known to Alice but untrusted, and x.test has no node at all. Both are missing
        // from the roster asserted below, so only trusted contacts become participants.
        await n.A.AddProxyAsync(n.Alice, new Agent { AgentUrl = "http://c.test/agents/dave/invoke" }, ProxyStatus.Untrusted);
        var communicator = n.A.Get<ICommunicator>();

        var room = await communicator.CreateRoomAsync(n.Alice.Id, new CreateRoomRequestDto
        {
            Name = "Team",
            ParticipantAgentUrls = [n.Bob.AgentUrl, n.Carol.AgentUrl, "http://c.test/agents/dave/invoke", "http://x.test/invoke"],
        });
        // A request without a name gets the default name "New room".
        var unnamed = await communicator.CreateRoomAsync(n.Alice.Id, new CreateRoomRequestDto());

        Assert.Equal([n.Alice.AgentUrl, n.Bob.AgentUrl, n.Carol.AgentUrl], await UrlsAsync(n.A, room.Id));
        Assert.Equal("New room", unnamed.Name);
        var mirrored = Assert.Single(await n.B.Get<ICommunicator>().GetRoomsAsync(n.Bob.Id));
        // Bob's mirrored copy is neither confirmed nor owned by him until he accepts.
        Assert.Equal(("Team", false, false), (mirrored.Name, mirrored.IsConfirmed, mirrored.IsOwner));
        Assert.Equal(await UrlsAsync(n.A, room.Id), await UrlsAsync(n.B, room.Id));
        // The owner sees both rooms she created.
        Assert.Equal(2, (await communicator.GetRoomsAsync(n.Alice.Id)).Count);
    }

    [Fact]
    public async Task UndeliveredInviteIsMarkedForRetryAndLaterInvitesSkipMembers()
    {
        var n = await NodesAsync();
        // With B off the network, the invite sent to Bob during creation cannot be delivered.
        n.A.Network.Remove(n.B.Host);
        var rooms = n.A.Get<IRoomService>();
        var room = await rooms.CreateRoomAsync(n.Alice.Id, new CreateRoomRequestDto { ParticipantAgentUrls = [n.Bob.AgentUrl] });
        // The row fetched here is asserted below: a failed delivery leaves InviteWasDelayed true,
        // InviteRetryCount at 1 and a next retry time in the future.
        var bobRow = await n.A.Get<IRoomRepository>().GetParticipantAsync(room.Id, n.Bob.AgentUrl);
        n.A.Network[n.B.Host] = n.B;

        // Bob is listed again next to Carol, yet his node still has no room afterwards, so an
        // existing member gets no new invite. Carol is invited and ends up with the same roster as
        // Alice.
        await rooms.InviteAsync(n.Alice.Id, new InviteRoomRequestDto { RoomId = room.Id, AgentUrls = [n.Bob.AgentUrl, n.Carol.AgentUrl] });

        Assert.Equal((true, 1), (bobRow!.InviteWasDelayed, bobRow.InviteRetryCount));
        Assert.True(bobRow.InviteNextRetryAt > DateTime.UtcNow);
        Assert.Equal([n.Alice.AgentUrl, n.Bob.AgentUrl, n.Carol.AgentUrl], await UrlsAsync(n.A, room.Id));
        Assert.Empty(await n.B.Get<IRoomService>().GetRoomsAsync(n.Bob.Id));
        Assert.Equal(await UrlsAsync(n.A, room.Id), await UrlsAsync(n.C, room.Id));
    }

    [Fact]
    public async Task AcceptConfirmsTheMemberEverywhereAndPullsTheHistory()
    {
        var n = await NodesAsync();
        var room = await JoinedRoomAsync(n, (n.C, n.Carol));
        await n.A.Get<IRoomService>().SendMessageAsync(n.Alice.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "before" });
        // Bob is invited only after "before" was sent, so he can see it only by pulling history
        // when he accepts.
        await n.A.Get<IRoomService>().InviteAsync(n.Alice.Id, new InviteRoomRequestDto { RoomId = room.Id, AgentUrls = [n.Bob.AgentUrl] });

        var accepted = await n.B.Get<IRoomService>().AcceptInviteAsync(n.Bob.Id, room.Id);

        Assert.True(accepted!.IsConfirmed);
        foreach (var node in new[] { n.A, n.C })
            Assert.True((await node.Get<IRoomRepository>().GetParticipantAsync(room.Id, n.Bob.AgentUrl))!.IsConfirmed);
        Assert.Equal("before", Assert.Single(await n.B.Get<IRoomService>().GetMessagesAsync(n.Bob.Id, room.Id)).Content);
    }

    [Fact]
    public async Task MessagesReachConfirmedMembersAndAreReadOldestFirst()
    {
        var n = await NodesAsync();
        var room = await JoinedRoomAsync(n, (n.B, n.Bob));
        // Carol is invited but never accepts, so she stays an unconfirmed member.
        await n.A.Get<IRoomService>().InviteAsync(n.Alice.Id, new InviteRoomRequestDto { RoomId = room.Id, AgentUrls = [n.Carol.AgentUrl] });
        var bobs = n.B.Get<IRoomService>();

        await bobs.SendMessageAsync(n.Bob.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "one" });
        await bobs.SendMessageAsync(n.Bob.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "two" });
        // Sending through the service as an unconfirmed member returns null.
        var unconfirmed = await n.C.Get<IRoomService>().SendMessageAsync(n.Carol.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "x" });
        // Sending the A2A message directly skips the check on Carol's node. Alice's node still
        // drops it, because read below holds only "one" and "two".
        await n.C.Get<IRoomA2ASender>().SendMessageAsync(n.Alice.AgentUrl, new RoomMessageA2ADto { RoomId = room.Id, MessageId = Guid.NewGuid(), FromAgentUrl = n.Carol.AgentUrl, Content = "x" });
        // A history request from an unconfirmed member brings nothing back, so Carol's repository
        // stays empty.
        await n.C.Get<IRoomService>().RequestHistoryAsync(n.Carol.Id, room.Id);
        var alices = n.A.Get<IRoomService>();
        // Dave is a local agent outside the room and gets an empty list, not an error.
        var outsider = await alices.GetMessagesAsync((await n.A.AddAgentAsync("dave")).Id, room.Id);
        // The room is read before the messages: 2 unread, with "two" as the preview. Reading the
        // messages afterwards resets the unread count to 0.
        var before = await alices.GetRoomAsync(n.Alice.Id, room.Id);
        var read = await alices.GetMessagesAsync(n.Alice.Id, room.Id);

        Assert.Null(unconfirmed);
        Assert.Empty(outsider);
        Assert.Empty(await n.C.Get<IRoomRepository>().GetMessagesAsync(room.Id));
        Assert.Equal((2, "two"), (before!.UnreadCount, before.LastMessagePreview));
        Assert.Equal(["one", "two"], read.Select(m => m.Content));
        Assert.Equal(0, (await alices.GetRoomsAsync(n.Alice.Id)).Single().UnreadCount);
    }

    [Fact]
    public async Task HistoryBringsMissedMessagesOnce()
    {
        var n = await NodesAsync();
        var room = await JoinedRoomAsync(n, (n.B, n.Bob));
        var alices = n.A.Get<IRoomService>();
        await alices.SendMessageAsync(n.Alice.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "seen" });
        n.A.Network.Remove(n.B.Host);
        // With B off the network, "missed" is stored on A but never reaches Bob.
        await alices.SendMessageAsync(n.Alice.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "missed" });
        n.A.Network[n.B.Host] = n.B;
        var bobs = n.B.Get<IRoomService>();

        // History is requested twice, yet "missed" appears only once, so messages already held are
        // not stored again.
        await bobs.RequestHistoryAsync(n.Bob.Id, room.Id);
        await bobs.RequestHistoryAsync(n.Bob.Id, room.Id);
        // This response was never requested, and its message carries a different RoomId. It is
        // still stored in the envelope's room, since "late" shows up in Bob's room.
        await n.A.Get<IRoomA2ASender>().SendHistoryResponseAsync(n.Bob.AgentUrl, new RoomHistoryResponseA2ADto
        {
            RoomId = room.Id,
            Messages = [new RoomMessageA2ADto { RoomId = Guid.NewGuid(), MessageId = Guid.NewGuid(), Content = "late", SentAt = DateTime.UtcNow }],
        });

        Assert.Equal(["seen", "missed", "late"], (await bobs.GetMessagesAsync(n.Bob.Id, room.Id)).Select(m => m.Content));
    }

    [Fact]
    public async Task PresenceProbeMarksAnsweringPeersOnline()
    {
        var n = await NodesAsync();
        var room = await JoinedRoomAsync(n, (n.B, n.Bob));
        var alices = n.A.Get<IRoomService>();
        // Reads Bob's IsOnline flag from Alice's participant list.
        async Task<bool> BobOnline() => (await alices.GetParticipantsAsync(n.Alice.Id, room.Id)).Single(p => p.AgentUrl == n.Bob.AgentUrl).IsOnline;

        var before = await BobOnline();
        // Bob starts offline; the probe reaches his node, which answers, and that marks him
        // online.
        await alices.RefreshPresenceAsync(n.Alice.Id, room.Id);

        Assert.False(before);
        Assert.True(await BobOnline());
    }

    [Fact]
    public async Task RemovedAndLeavingMembersDropTheRoomAndTheOthersDropTheirRow()
    {
        var n = await NodesAsync();
        var room = await JoinedRoomAsync(n, (n.B, n.Bob), (n.C, n.Carol));
        var alices = n.A.Get<IRoomService>();

        // A member leaving succeeds, and Bob's roster drops Carol's row, leaving Alice and Bob.
        var carolLeaves = await n.C.Get<IRoomService>().LeaveAsync(n.Carol.Id, room.Id);
        var bobSees = await UrlsAsync(n.B, room.Id);
        // When the owner removes Bob, Bob's node drops the whole room.
        await alices.RemoveParticipantAsync(n.Alice.Id, new RemoveParticipantRequestDto { RoomId = room.Id, AgentUrl = n.Bob.AgentUrl });
        // The owner cannot leave her own room: the call returns false and the room remains with
        // only Alice.
        var ownerLeaves = await alices.LeaveAsync(n.Alice.Id, room.Id);

        Assert.Null(await n.B.Get<IRoomRepository>().GetByIdAsync(room.Id));
        Assert.Null(await n.C.Get<IRoomRepository>().GetByIdAsync(room.Id));
        Assert.False(ownerLeaves);
        Assert.True(carolLeaves);
        Assert.Equal([n.Alice.AgentUrl, n.Bob.AgentUrl], bobSees);
        Assert.Equal([n.Alice.AgentUrl], await UrlsAsync(n.A, room.Id));
    }

    [Fact]
    public async Task OnlyTheOwnerDeletesAndMembersDropTheRoom()
    {
        var n = await NodesAsync();
        var room = await JoinedRoomAsync(n, (n.B, n.Bob), (n.C, n.Carol));

        // A member cannot delete the room. Delete messages sent from Bob straight to Alice's and
        // Carol's nodes are ignored, as kept shows.
        var byMember = await n.B.Get<IRoomService>().DeleteRoomAsync(n.Bob.Id, room.Id);
        foreach (var url in new[] { n.Alice.AgentUrl, n.Carol.AgentUrl })
            await n.B.Get<IRoomA2ASender>().SendDeleteAsync(url, new RoomDeleteA2ADto { RoomId = room.Id, FromAgentUrl = n.Bob.AgentUrl });
        var kept = new[] { await n.A.Get<IRoomRepository>().GetByIdAsync(room.Id), await n.C.Get<IRoomRepository>().GetByIdAsync(room.Id) };
        // The owner's delete removes the room on all three nodes.
        var byOwner = await n.A.Get<IRoomService>().DeleteRoomAsync(n.Alice.Id, room.Id);

        Assert.False(byMember);
        Assert.All(kept, Assert.NotNull);
        Assert.True(byOwner);
        foreach (var node in new[] { n.A, n.B, n.C })
            Assert.Null(await node.Get<IRoomRepository>().GetByIdAsync(room.Id));
    }

    [Fact]
    public async Task UnifiedFeedMergesDirectAndRoomMessagesNewestFirst()
    {
        var n = await NodesAsync();
        var room = await JoinedRoomAsync(n, (n.B, n.Bob));
        // The direct message is sent before the room message, so newest-first order puts the room
        // message first. IsMine is true only for Bob's own room message.
        await n.A.Get<ICommunicator>().SendAsync(n.Alice.Id, new SendMessageRequestDto { ToAgentUrl = n.Bob.AgentUrl, Content = "direct" });
        await n.B.Get<IRoomService>().SendMessageAsync(n.Bob.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "room" });

        var feed = await n.B.Get<IRoomService>().GetUnifiedFeedAsync(n.Bob.Id);

        Assert.Equal(
            [(UnifiedMessageKind.Room, "room", true), (UnifiedMessageKind.Personal, "direct", false)],
            feed.Select(m => (m.Kind, m.Content, m.IsMine)));
    }
}
