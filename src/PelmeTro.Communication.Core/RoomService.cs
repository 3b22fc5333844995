/*
 * keeps group rooms in step across agent hosts. The owner's host stores the room itself, and each
 * invited agent stores a mirror built from the snapshot in its invite. Every change travels as an
 * a2a message, which the matching Handle method applies on the receiving host. Rest commands check
 * the calling agent against the repository, change local rows first, then notify the others,
 * mostly through a parallel fan-out that logs and swallows per-target failures. An in-memory
 * presence store, keyed by room and agent url, supplies agent types and online state when rows
 * become dtos. An agent must accept its invite and become confirmed before it can post or pull
 * history.
 */
using System.Text.Json;
using PelmeTro.Communication.Models;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace PelmeTro.Communication.Core;

/// <summary>
/// room (group conversation) business logic. the owner's host holds the room
/// and pushes membership changes and messages to the participants over a2a,
/// invited agents mirror the room from the snapshot the owner sends on invite.
/// presence is cached in memory and refreshed from a2a presence exchanges.
/// </summary>
public class RoomService : IRoomService
{
    /// <summary>
    /// agents not heard from within this window are reported as offline.
    /// </summary>
    private static readonly TimeSpan OnlineThreshold = TimeSpan.FromMinutes(5);

    /// <summary>
    /// how soon an undelivered room invite is retried.
    /// </summary>
    private static readonly TimeSpan InitialInviteRetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// persistence for rooms, participant rows and room messages. Most methods load a room with its
    /// participants and then save changed rows one by one through the update, add and remove calls.
    /// </summary>
    private readonly IRoomRepository _rooms;
    private readonly IAgentRepository _agents;
    private readonly IProxyRepository _proxies;
    private readonly IMessageRepository _messages;
    /// <summary>
    /// outbound a2a transport. Each Send call here is answered on the peer host by the Handle
    /// method of the same name further down this class.
    /// </summary>
    private readonly IRoomA2ASender _a2a;
    /// <summary>
    /// in-memory presence, keyed by room id and agent url. Seed registers an agent's type,
    /// MarkActive also stamps a last-active time, and Snapshot returns a per-room map read by the
    /// dto builders. Nothing in this class writes presence to the repository.
    /// </summary>
    private readonly IRoomPresenceStore _presence;
    private readonly ILogger<RoomService> _logger;
    private readonly IStringLocalizer<ServerStrings> _localizer;

    public RoomService(
        IRoomRepository rooms,
        IAgentRepository agents,
        IProxyRepository proxies,
        IMessageRepository messages,
        IRoomA2ASender a2a,
        IRoomPresenceStore presence,
        ILogger<RoomService> logger,
        IStringLocalizer<ServerStrings>? localizer = null)
    {
        _rooms = rooms;
        _agents = agents;
        _proxies = proxies;
        _messages = messages;
        _a2a = a2a;
        _presence = presence;
        _logger = logger;
        // with no injected localizer, a default one is built, so the room default name still
        // resolves when the service is created by hand.
        _localizer = localizer ?? ServerStringsLocalizer.CreateLocalizer(null);
    }

    // ---- rest-facing commands ----

    public async Task<RoomDto?> CreateRoomAsync(Guid ownerAgentId, CreateRoomRequestDto request, CancellationToken ct = default)
    {
        // an unknown owner id yields null rather than an exception, as in every rest command
        // below.
        var owner = await _agents.GetByIdAsync(ownerAgentId, ct);
        if (owner == null) return null;

        var room = new Room
        {
            Id = Guid.NewGuid(),
            Name = string.IsNullOrWhiteSpace(request.Name) ? _localizer["Rooms.DefaultName"] : request.Name,
            OwnerAgentId = owner.Id,
            OwnerAgentUrl = owner.AgentUrl,
            CreatedAt = DateTime.UtcNow,
            IsActive = true
        };
        // the owner's row is confirmed at once. Invitees are added unconfirmed and only become
        // confirmed through their own accept.
        room.Participants.Add(NewParticipant(room.Id, owner.AgentUrl, owner.Id, owner.Name, "owner", true));

        // resolve the picker's urls against the owner's own relationship
        // records, so each participant's friendly name and type are seeded
        // without waiting for the first heartbeat.
        var invitedUrls = new List<string>();
        foreach (var raw in request.ParticipantAgentUrls)
        {
            // an invitee is admitted only through the owner's proxy record for that url with
            // Trusted status. Urls without such a record are logged and dropped, not returned as
            // an error.
            var proxy = await _proxies.GetByAgentAndTargetAsync(owner.Id, raw, ct);
            if (proxy == null || proxy.Status != ProxyStatus.Trusted)
            {
                _logger.LogWarning("Room invite skipped (no confirmed relationship): {Url}", raw);
                continue;
            }

            var name = proxy.CybercardCache?.PrincipalName;
            // the display name falls back to the raw url when the cached card has no principal
            // name.
            name = string.IsNullOrWhiteSpace(name) ? raw : name;
            var agentType = proxy.CybercardCache?.PrincipalType.Value ?? string.Empty;

            room.Participants.Add(NewParticipant(room.Id, raw, null, name, "member", false));
            invitedUrls.Add(raw);
            // seeding must happen before the participant snapshot is built below, because
            // ToParticipantInfo reads each agent type from this presence store. Without it,
            // invitees would go out with an empty type.
            _presence.Seed(room.Id, raw, agentType);
        }

        // the owner is online by definition for this request.
        _presence.MarkActive(room.Id, owner.AgentUrl, owner.Type.Value);

        // the room and all its rows are stored before any invite is sent, so that a failed
        // delivery can update an already persisted participant row.
        await _rooms.AddAsync(room, ct);

        // the snapshot is built once and shared by every invite. Each invitee therefore receives
        // the full member list, including the other still-unconfirmed invitees, with their
        // confirmation flags.
        var participants = ToParticipantInfos(room);
        foreach (var url in invitedUrls)
        {
            var dto = new RoomInviteA2ADto
            {
                RoomId = room.Id,
                RoomName = room.Name,
                OwnerAgentUrl = owner.AgentUrl,
                OwnerName = owner.Name,
                ToAgentUrl = url,
                Participants = participants
            };

            // a failed delivery must not drop the invite: the member row
            // stays unconfirmed and is marked for a later retry.
            var sent = await _a2a.SendInviteAsync(url, dto, ct);
            // a false result, not an exception, marks a failed delivery here. Send exceptions are
            // not caught in this loop.
            if (sent) continue;

            // the row is found again by url in the in-memory room. Its Id is the one already
            // stored, so the update below targets the persisted row.
            var pending = room.Participants.FirstOrDefault(p => p.AgentUrl == url);
            if (pending != null)
            {
                MarkInviteForDelivery(pending);
                await _rooms.UpdateParticipantAsync(pending, ct);
                _logger.LogWarning("Room invite to {Url} not delivered — scheduled retry", url);
            }
        }

        // the result is rebuilt from the repository through GetRoomAsync, so it lists only
        // confirmed participants, which right after creation is the owner alone.
        return await GetRoomAsync(ownerAgentId, room.Id, ct);
    }

    /// <summary>
    /// records an undelivered invite for later redelivery: the attempt
    /// count and the next retry time are kept on the participant row.
    /// </summary>
    private static void MarkInviteForDelivery(RoomParticipant participant)
    {
        // example: a first failed delivery at 12:00:00 leaves the count at 1 and the next retry at
        // 12:00:30. Every later call through here adds 1 and again schedules exactly 30 seconds
        // ahead, with no growing backoff.
        participant.InviteWasDelayed = true;
        participant.InviteRetryCount++;
        participant.InviteNextRetryAt = DateTime.UtcNow.Add(InitialInviteRetryDelay);
    }

    public async Task<IReadOnlyList<RoomDto>> GetRoomsAsync(Guid agentId, CancellationToken ct = default)
    {
        // an unknown agent gets an empty list, not null.
        var me = await _agents.GetByIdAsync(agentId, ct);
        if (me == null) return new List<RoomDto>();

        // rooms are matched by the agent's url, so mirrors of rooms owned elsewhere are included
        // as well as rooms this agent owns.
        var rooms = await _rooms.GetByParticipantUrlAsync(me.AgentUrl, ct);

        var result = new List<RoomDto>();
        foreach (var room in rooms)
        {
            var dto = await ToRoomDtoAsync(room, me, ct);
            // ToRoomDtoAsync returns null when the agent has no row in that room, so such rooms
            // are skipped.
            if (dto != null) result.Add(dto);
        }

        // newest activity first. Rooms with no messages sort as DateTime.MinValue and therefore
        // fall to the end.
        return result.OrderByDescending(r => r.LastMessageAt ?? DateTime.MinValue).ToList();
    }

    public async Task<RoomDto?> GetRoomAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var me = await _agents.GetByIdAsync(agentId, ct);
        if (me == null) return null;

        // unlike the owner-only commands, no ownership check is made. Access depends only on
        // ToRoomDtoAsync finding the agent's own row.
        var room = await _rooms.GetWithParticipantsAsync(roomId, ct);
        if (room == null) return null;

        return await ToRoomDtoAsync(room, me, ct);
    }

    public async Task<RoomDto?> InviteAsync(Guid ownerAgentId, InviteRoomRequestDto request, CancellationToken ct = default)
    {
        var owner = await _agents.GetByIdAsync(ownerAgentId, ct);
        if (owner == null) return null;

        var room = await _rooms.GetWithParticipantsAsync(request.RoomId, ct);
        // only the owner may invite. A room owned by another agent looks the same to the caller as
        // a missing room.
        if (room == null || room.OwnerAgentId != ownerAgentId) return null;

        foreach (var raw in request.AgentUrls)
        {
            var proxy = await _proxies.GetByAgentAndTargetAsync(owner.Id, raw, ct);
            // urls without a trusted proxy, and urls already in the room, are skipped silently.
            // This makes a repeated invite of the same url a no-op.
            if (proxy == null || proxy.Status != ProxyStatus.Trusted || room.Participants.Any(p => p.AgentUrl == raw)) continue;

            var name = proxy.CybercardCache?.PrincipalName;
            name = string.IsNullOrWhiteSpace(name) ? raw : name;
            var agentType = proxy.CybercardCache?.PrincipalType.Value ?? string.Empty;

            var participant = NewParticipant(room.Id, raw, null, name, "member", false);
            // the new row is written through the repository, not added to room.Participants, so
            // the snapshot built from the loaded room may not contain it yet.
            await _rooms.AddParticipantAsync(participant, ct);
            _presence.Seed(room.Id, raw, agentType);

            var participants = ToParticipantInfos(room);
            // if the loaded collection did not pick up the new row, it is appended here, so the
            // invitee always sees itself in the member list.
            if (!participants.Any(p => p.AgentUrl == raw))
            {
                participants.Add(ToParticipantInfo(participant));
            }

            var dto = new RoomInviteA2ADto
            {
                RoomId = room.Id,
                RoomName = room.Name,
                OwnerAgentUrl = owner.AgentUrl,
                OwnerName = owner.Name,
                ToAgentUrl = raw,
                Participants = participants
            };
            // unlike the fan-outs, invites go out one at a time, and each send is awaited before
            // the next url is processed.
            var sent = await _a2a.SendInviteAsync(raw, dto, ct);
            if (sent) continue;

            // invite is retried later — see CreateRoomAsync
            MarkInviteForDelivery(participant);
            await _rooms.UpdateParticipantAsync(participant, ct);
            _logger.LogWarning("Room invite to {Url} not delivered — scheduled retry", raw);
        }

        return await GetRoomAsync(ownerAgentId, room.Id, ct);
    }

    public async Task<RoomDto?> AcceptInviteAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return null;

        var room = await _rooms.GetWithParticipantsAsync(roomId, ct);
        if (room == null) return null;

        var participant = room.Participants.FirstOrDefault(p => p.AgentUrl == agent.AgentUrl);
        // returns null both for an agent not invited to this room and for one that has already
        // accepted, so a second accept does nothing.
        if (participant == null || participant.IsConfirmed) return null;

        participant.IsConfirmed = true;
        participant.JoinedAt = DateTime.UtcNow;
        await _rooms.UpdateParticipantAsync(participant, ct);

        // here the presence store records the agent's type as well as its activity.
        _presence.MarkActive(roomId, agent.AgentUrl, agent.Type.Value);

        // the owner's HandleInviteResponseAsync confirms this agent on its side and then
        // broadcasts the new member to the rest of the room.
        await _a2a.SendInviteResponseAsync(room.OwnerAgentUrl, new RoomInviteResponseA2ADto
        {
            RoomId = roomId,
            FromAgentUrl = agent.AgentUrl,
            FromAgentName = agent.Name,
            Accepted = true
        }, ct);

        // the history is requested only after confirming locally and answering the owner. The
        // owner's HandleHistoryRequestAsync replies only to rows it already holds as confirmed, so
        // the order of these steps matters.
        await RequestHistoryAsync(agentId, roomId, ct);

        return await ToRoomDtoAsync(room, agent, ct);
    }

    public async Task<RoomDto?> RemoveParticipantAsync(Guid ownerAgentId, RemoveParticipantRequestDto request, CancellationToken ct = default)
    {
        var owner = await _agents.GetByIdAsync(ownerAgentId, ct);
        if (owner == null) return null;

        var room = await _rooms.GetWithParticipantsAsync(request.RoomId, ct);
        if (room == null || room.OwnerAgentId != ownerAgentId) return null;

        // the target is matched by exact url. If no row matches, nothing is sent and null is
        // returned.
        var target = room.Participants.FirstOrDefault(p => p.AgentUrl == request.AgentUrl);
        if (target == null) return null;

        // every agent in the room, including the removed one itself, needs
        // to learn the membership change to drop it from its local mirror.
        var toNotify = room.Participants
            .Where(p => p.AgentUrl != owner.AgentUrl)
            .Select(p => p.AgentUrl)
            .ToList();

        // the url list is collected before the row is removed, so the removed agent still receives
        // the notice. Its HandleRemoveAsync then deletes its whole mirror.
        await _rooms.RemoveParticipantAsync(target, ct);

        foreach (var url in toNotify)
        {
            // removal notices go out sequentially and are not wrapped in the fan-out helper, so an
            // exception from one send stops the rest of the loop.
            await _a2a.SendRemoveAsync(url, new RoomRemoveA2ADto
            {
                RoomId = room.Id,
                AgentUrl = request.AgentUrl,
                ToAgentUrl = url
            }, ct);
        }

        return await GetRoomAsync(ownerAgentId, room.Id, ct);
    }

    public async Task<bool> LeaveAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return false;

        var room = await _rooms.GetWithParticipantsAsync(roomId, ct);
        if (room == null) return false;

        // the owner cannot leave its own room, it deletes it instead.
        if (room.OwnerAgentId == agentId) return false;

        // on a member's host the room is only a mirror, so leaving deletes the whole local copy
        // rather than a single row. The owner is told afterwards and removes the row in
        // HandleLeaveAsync.
        await _rooms.DeleteAsync(room, ct);
        await _a2a.SendLeaveAsync(room.OwnerAgentUrl, new RoomLeaveA2ADto
        {
            RoomId = roomId,
            AgentUrl = agent.AgentUrl
        }, ct);
        return true;
    }

    public async Task<bool> DeleteRoomAsync(Guid ownerAgentId, Guid roomId, CancellationToken ct = default)
    {
        var owner = await _agents.GetByIdAsync(ownerAgentId, ct);
        if (owner == null) return false;

        var room = await _rooms.GetWithParticipantsAsync(roomId, ct);
        if (room == null || room.OwnerAgentId != ownerAgentId) return false;

        // only confirmed members are told. Unconfirmed invitees keep their mirror from the invite.
        // Fan-out failures are swallowed, so the local delete below always runs.
        await FanOutA2AAsync(
            room.Participants.Where(p => p.AgentUrl != owner.AgentUrl && p.IsConfirmed).Select(p => p.AgentUrl),
            (url, token) => _a2a.SendDeleteAsync(url, new RoomDeleteA2ADto { RoomId = roomId, FromAgentUrl = owner.AgentUrl }, token), ct);

        await _rooms.DeleteAsync(room, ct);
        return true;
    }

    public async Task<RoomMessageDto?> SendMessageAsync(Guid agentId, SendRoomMessageRequestDto request, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return null;

        var room = await _rooms.GetWithParticipantsAsync(request.RoomId, ct);
        if (room == null) return null;

        // both an unlisted agent and an unconfirmed invitee get null, and nothing is stored or
        // sent.
        var participant = room.Participants.FirstOrDefault(p => p.AgentUrl == agent.AgentUrl);
        if (participant == null || !participant.IsConfirmed) return null;

        _presence.MarkActive(room.Id, agent.AgentUrl, agent.Type.Value);

        var message = new RoomMessage
        {
            Id = Guid.NewGuid(),
            RoomId = room.Id,
            FromAgentUrl = agent.AgentUrl,
            FromAgentName = agent.Name,
            Content = request.Content,
            SentAt = DateTime.UtcNow,
            FileId = request.FileId,
            FileName = request.FileName,
            FileType = request.FileType,
            IsImage = request.IsImage,
            FileSize = request.FileSize
        };
        // the message is stored locally before fan-out. Every recipient stores it under the same
        // MessageId, which lets HandleHistoryResponseAsync recognise it as a duplicate later.
        await _rooms.AddMessageAsync(message, ct);

        // recipients are the other confirmed rows in this host's copy of the room. Each of them
        // checks again in HandleMessageAsync that the sender is confirmed in its own mirror.
        await FanOutA2AAsync(
            room.Participants.Where(p => p.AgentUrl != agent.AgentUrl && p.IsConfirmed).Select(p => p.AgentUrl),
            (url, token) => _a2a.SendMessageAsync(url, new RoomMessageA2ADto
            {
                RoomId = room.Id,
                MessageId = message.Id,
                FromAgentUrl = agent.AgentUrl,
                FromAgentName = agent.Name,
                Content = message.Content,
                SentAt = message.SentAt,
                FileId = message.FileId,
                FileName = message.FileName,
                FileType = message.FileType,
                IsImage = message.IsImage,
                FileSize = message.FileSize
            }, token), ct);

        // the avatar thumbnail is read from the sender's card property, with null as the default
        // when it is absent.
        return ToMessageDto(message, agent.Cybercard?.GetProperty<string>("avatarThumb", null));
    }

    public async Task<IReadOnlyList<RoomMessageDto>> GetMessagesAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return new List<RoomMessageDto>();

        // an agent that is not listed in the room gets none of its messages.
        if (await _rooms.GetParticipantAsync(roomId, agent.AgentUrl, ct) == null) return new List<RoomMessageDto>();

        var messages = await _rooms.GetMessagesAsync(roomId, ct);
        // every message in the room is marked read for this agent once loaded. ToRoomDtoAsync's
        // unread count relies on ReadAt.
        await _rooms.MarkMessagesReadAsync(roomId, agent.AgentUrl, ct);

        var avatars = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // each distinct sender url is looked up once, not once per message. Senders without a
        // local agent record get a null avatar.
        foreach (var senderUrl in messages.Select(m => m.FromAgentUrl).Distinct())
        {
            var sender = await _agents.GetByUrlAsync(senderUrl, ct);
            avatars[senderUrl] = sender?.Cybercard?.GetProperty<string>("avatarThumb", null);
        }

        // oldest first, the opposite order to the room list and the unified feed.
        return messages
            .OrderBy(m => m.SentAt)
            .Select(m => ToMessageDto(m, avatars.GetValueOrDefault(m.FromAgentUrl)))
            .ToList();
    }

    public async Task<IReadOnlyList<RoomParticipantDto>> GetParticipantsAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        // the list comes straight from the repository and includes unconfirmed rows. The agentId
        // argument plays no part in the query.
        var participants = await _rooms.GetParticipantsAsync(roomId, ct);
        var result = new List<RoomParticipantDto>();
        foreach (var p in participants) result.Add(await ToParticipantDtoAsync(p, ct));
        return result;
    }

    public async Task<IReadOnlyList<UnifiedMessageDto>> GetUnifiedFeedAsync(Guid agentId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return new List<UnifiedMessageDto>();

        // personal messages are read from offset 0 with a page size of 100000.
        var personal = await _messages.GetByAgentIdAsync(agentId, 0, 100000, ct);
        var rooms = await _rooms.GetByParticipantUrlAsync(agent.AgentUrl, ct);

        var result = new List<UnifiedMessageDto>();

        foreach (var m in personal)
        {
            result.Add(new UnifiedMessageDto
            {
                Kind = UnifiedMessageKind.Personal,
                Id = m.Id,
                FromAgentUrl = m.Direction == MessageDirection.Outgoing ? agent.AgentUrl : m.PartnerAgentUrl,
                FromAgentName = m.Direction == MessageDirection.Outgoing ? agent.Name : m.PartnerAgentName,
                PartnerName = m.PartnerAgentName,
                Content = m.Content,
                SentAt = m.SentAt,
                IsMine = m.Direction == MessageDirection.Outgoing,
                ProxyId = m.ProxyId,
                FileId = m.FileId,
                FileName = m.FileName,
                FileType = m.FileType,
                IsImage = m.IsImage,
                FileSize = m.FileSize
            });
        }

        foreach (var room in rooms)
        {
            // every message of every room the agent is listed in is added, whether or not the
            // agent has confirmed.
            var roomMessages = await _rooms.GetMessagesAsync(room.Id, ct);
            foreach (var m in roomMessages)
            {
                result.Add(new UnifiedMessageDto
                {
                    Kind = UnifiedMessageKind.Room,
                    Id = m.Id,
                    FromAgentUrl = m.FromAgentUrl,
                    FromAgentName = m.FromAgentName,
                    Content = m.Content,
                    SentAt = m.SentAt,
                    IsMine = m.FromAgentUrl == agent.AgentUrl,
                    RoomId = room.Id,
                    RoomName = room.Name,
                    FileId = m.FileId,
                    FileName = m.FileName,
                    FileType = m.FileType,
                    IsImage = m.IsImage,
                    FileSize = m.FileSize
                });
            }
        }

        // personal and room items are merged into one list ordered newest first by SentAt.
        return result.OrderByDescending(x => x.SentAt).ToList();
    }

    // ---- a2a-facing handlers ----

    public async Task HandleInviteAsync(RoomInviteA2ADto dto, CancellationToken ct = default)
    {
        // a room already stored locally is not mirrored again.
        var existing = await _rooms.GetByIdAsync(dto.RoomId, ct);
        // returning early makes a repeated or retried invite idempotent: the mirror built by the
        // first copy is kept unchanged.
        if (existing != null) return;

        // target may be null when ToAgentUrl is not an agent on this host. The fallbacks below
        // then use the url as the name and an empty type.
        var target = await _agents.GetByUrlAsync(dto.ToAgentUrl, ct);

        var room = new Room
        {
            Id = dto.RoomId,
            Name = dto.RoomName,
            OwnerAgentUrl = dto.OwnerAgentUrl,
            CreatedAt = DateTime.UtcNow,
            IsActive = true
        };

        // mirror the owner's whole member list from the invite payload, so
        // the invited agent sees everyone from the start, not just itself.
        // each row carries its own type from the owner's snapshot, seeding
        // presence directly. this agent confirms itself on accept, everyone
        // else keeps the confirmation state from the snapshot.
        if (dto.Participants is null || dto.Participants.Count == 0)
        {
            // with no snapshot at all, the mirror holds just this agent's unconfirmed row.
            room.Participants.Add(NewParticipant(room.Id, dto.ToAgentUrl, target?.Id, target?.Name ?? dto.ToAgentUrl, "member", false));
            _presence.Seed(room.Id, dto.ToAgentUrl, target?.Type.Value ?? string.Empty);
        }
        else
        {
            foreach (var info in dto.Participants)
            {
                // example: a snapshot of owner (confirmed), B (unconfirmed) and this agent C gives
                // owner confirmed, B unconfirmed, and C unconfirmed until its own accept. Only C's
                // row carries a local agent id.
                var isSelf = info.AgentUrl == dto.ToAgentUrl;
                room.Participants.Add(NewParticipant(
                    room.Id,
                    info.AgentUrl,
                    isSelf ? target?.Id : null,
                    info.Name,
                    string.IsNullOrWhiteSpace(info.Role) ? "member" : info.Role,
                    !isSelf && info.IsConfirmed));
                // presence types come straight from the owner's snapshot, which reads them from
                // the owner's presence store.
                _presence.Seed(room.Id, info.AgentUrl, info.AgentType);
            }

            // defensive: a payload without this agent still gets itself
            if (!room.Participants.Any(p => p.AgentUrl == dto.ToAgentUrl))
            {
                room.Participants.Add(NewParticipant(room.Id, dto.ToAgentUrl, target?.Id, target?.Name ?? dto.ToAgentUrl, "member", false));
                _presence.Seed(room.Id, dto.ToAgentUrl, target?.Type.Value ?? string.Empty);
            }
        }

        // the mirror's owner is recorded only by url, since the agent id field is never set here.
        await _rooms.AddAsync(room, ct);
    }

    public async Task HandleInviteResponseAsync(RoomInviteResponseA2ADto dto, CancellationToken ct = default)
    {
        var room = await _rooms.GetWithParticipantsAsync(dto.RoomId, ct);
        if (room == null) return;

        var participant = room.Participants.FirstOrDefault(p => p.AgentUrl == dto.FromAgentUrl);
        if (participant == null) return;

        if (dto.Accepted)
        {
            // the stored name is replaced with the name the acceptor reports for itself,
            // overriding the name seeded from the proxy card.
            participant.IsConfirmed = true;
            participant.Name = dto.FromAgentName;
            await _rooms.UpdateParticipantAsync(participant, ct);

            // every other row in the owner's copy is told, confirmed or not. The acceptor is left
            // out because it already marked itself confirmed.
            await FanOutA2AAsync(
                room.Participants.Where(p => p.AgentUrl != dto.FromAgentUrl).Select(p => p.AgentUrl),
                (url, token) => _a2a.SendMemberAddedAsync(url, new RoomMemberAddedA2ADto
                {
                    RoomId = room.Id,
                    AgentUrl = dto.FromAgentUrl,
                    AgentName = dto.FromAgentName,
                    Role = "member"
                }, token), ct);
        }
        else
        {
            // a declined invite simply deletes the row, with no notice to anyone else.
            await _rooms.RemoveParticipantAsync(participant, ct);
        }
    }

    public async Task HandleMemberAddedAsync(RoomMemberAddedA2ADto dto, CancellationToken ct = default)
    {
        var room = await _rooms.GetWithParticipantsAsync(dto.RoomId, ct);
        if (room == null) return;

        var existing = room.Participants.FirstOrDefault(p => p.AgentUrl == dto.AgentUrl);
        if (existing != null)
        {
            // a row already known from the invite snapshot is flipped to confirmed, and its name
            // is updated only when the notice carries a non-blank one.
            existing.IsConfirmed = true;
            if (!string.IsNullOrWhiteSpace(dto.AgentName)) existing.Name = dto.AgentName;
            await _rooms.UpdateParticipantAsync(existing, ct);
        }
        else
        {
            // a member missing from the mirror, for example one invited after this agent's
            // snapshot, is added confirmed straight away.
            await _rooms.AddParticipantAsync(NewParticipant(room.Id, dto.AgentUrl, null, dto.AgentName, dto.Role, true), ct);
        }

        _presence.Seed(room.Id, dto.AgentUrl, dto.AgentType);
    }

    public async Task HandleMessageAsync(RoomMessageA2ADto dto, CancellationToken ct = default)
    {
        var room = await _rooms.GetByIdAsync(dto.RoomId, ct);
        if (room == null) return;

        // only a confirmed participant posts to the room.
        var sender = await _rooms.GetParticipantAsync(dto.RoomId, dto.FromAgentUrl, ct);
        // both a missing row and an unconfirmed one cause the message to be dropped without any
        // reply to the sender.
        if (sender is not { IsConfirmed: true }) return;

        var message = new RoomMessage
        {
            Id = dto.MessageId,
            RoomId = dto.RoomId,
            FromAgentUrl = dto.FromAgentUrl,
            FromAgentName = dto.FromAgentName,
            Content = dto.Content,
            SentAt = dto.SentAt,
            FileId = dto.FileId,
            FileName = dto.FileName,
            FileType = dto.FileType,
            IsImage = dto.IsImage,
            FileSize = dto.FileSize
        };
        await _rooms.AddMessageAsync(message, ct);
        // no agent type is passed here, so this call only records activity.
        _presence.MarkActive(dto.RoomId, dto.FromAgentUrl, null);
    }

    public async Task HandleRemoveAsync(RoomRemoveA2ADto dto, CancellationToken ct = default)
    {
        // the removed agent itself just deletes its local copy of the room,
        // it is no longer a participant, nothing else to do.
        if (dto.ToAgentUrl == dto.AgentUrl)
        {
            var localRoom = await _rooms.GetByIdAsync(dto.RoomId, ct);
            if (localRoom != null) await _rooms.DeleteAsync(localRoom, ct);
            return;
        }

        var participant = await _rooms.GetParticipantAsync(dto.RoomId, dto.AgentUrl, ct);
        // a row that is already gone is ignored, so a repeated notice is harmless.
        if (participant != null) await _rooms.RemoveParticipantAsync(participant, ct);
    }

    public async Task HandleDeleteAsync(RoomDeleteA2ADto dto, CancellationToken ct = default)
    {
        // only the room's owner deletes it.
        var room = await _rooms.GetByIdAsync(dto.RoomId, ct);
        // a delete notice from any url other than the stored owner url is ignored.
        if (room != null && room.OwnerAgentUrl == dto.FromAgentUrl) await _rooms.DeleteAsync(room, ct);
    }

    public async Task HandleLeaveAsync(RoomLeaveA2ADto dto, CancellationToken ct = default)
    {
        // this runs on the owner's host. An unknown row ends the handler before any fan-out.
        var participant = await _rooms.GetParticipantAsync(dto.RoomId, dto.AgentUrl, ct);
        if (participant == null) return;
        await _rooms.RemoveParticipantAsync(participant, ct);

        // the other members drop the row too, as on a removal.
        var room = await _rooms.GetWithParticipantsAsync(dto.RoomId, ct);
        // the room is reloaded after the removal, so the leaver is not notified. It already
        // deleted its mirror in LeaveAsync. The owner's own url is excluded from the targets.
        await FanOutA2AAsync(
            room!.Participants.Where(p => p.AgentUrl != room.OwnerAgentUrl).Select(p => p.AgentUrl),
            (url, token) => _a2a.SendRemoveAsync(url, new RoomRemoveA2ADto
            {
                RoomId = dto.RoomId,
                AgentUrl = dto.AgentUrl,
                ToAgentUrl = url
            }, token), ct);
    }

    public async Task RequestHistoryAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return;

        var room = await _rooms.GetByIdAsync(roomId, ct);
        if (room == null) return;

        var ownerUrl = room.OwnerAgentUrl;
        // the owner holds the full history and never asks itself. A mirror with a blank owner url
        // has no one to ask.
        if (string.IsNullOrWhiteSpace(ownerUrl) || ownerUrl == agent.AgentUrl) return;

        await _a2a.SendHistoryRequestAsync(ownerUrl, new RoomHistoryRequestA2ADto
        {
            RoomId = roomId,
            FromAgentUrl = agent.AgentUrl
        }, ct);
    }

    public async Task HandleHistoryRequestAsync(RoomHistoryRequestA2ADto dto, CancellationToken ct = default)
    {
        var room = await _rooms.GetByIdAsync(dto.RoomId, ct);
        if (room == null) return;

        // the history goes to confirmed participants only.
        var requester = await _rooms.GetParticipantAsync(dto.RoomId, dto.FromAgentUrl, ct);
        // a requester who is unlisted or unconfirmed gets no reply at all.
        if (requester is not { IsConfirmed: true }) return;

        // the newest 50 messages are sent oldest first. Example: with 120 stored messages, the 50
        // latest are taken and reversed, so the reply runs from the 71st to the 120th.
        var recent = (await _rooms.GetMessagesAsync(dto.RoomId, ct))
            .OrderByDescending(m => m.SentAt)
            .Take(50)
            .Reverse()
            .ToList();

        await _a2a.SendHistoryResponseAsync(dto.FromAgentUrl, new RoomHistoryResponseA2ADto
        {
            RoomId = dto.RoomId,
            Messages = recent.Select(ToMessageA2A).ToList()
        }, ct);
    }

    public async Task HandleHistoryResponseAsync(RoomHistoryResponseA2ADto dto, CancellationToken ct = default)
    {
        var room = await _rooms.GetByIdAsync(dto.RoomId, ct);
        if (room == null) return;

        var existing = await _rooms.GetMessagesAsync(dto.RoomId, ct);
        // ids already stored are skipped, and each new id is added to the set as it is stored.
        // This also drops duplicates inside one reply, so a repeated history reply inserts
        // nothing.
        var existingIds = new HashSet<Guid>(existing.Select(m => m.Id));

        foreach (var m in dto.Messages)
        {
            if (existingIds.Contains(m.MessageId)) continue;
            existingIds.Add(m.MessageId);

            await _rooms.AddMessageAsync(new RoomMessage
            {
                Id = m.MessageId,
                RoomId = dto.RoomId,
                FromAgentUrl = m.FromAgentUrl,
                FromAgentName = m.FromAgentName,
                Content = m.Content,
                SentAt = m.SentAt,
                FileId = m.FileId,
                FileName = m.FileName,
                FileType = m.FileType,
                IsImage = m.IsImage,
                FileSize = m.FileSize
            }, ct);
        }
    }

    public async Task RefreshPresenceAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return;

        var room = await _rooms.GetWithParticipantsAsync(roomId, ct);
        if (room == null) return;

        // the caller marks itself active before pinging others, so its own row shows online at
        // once.
        _presence.MarkActive(roomId, agent.AgentUrl, agent.Type.Value);

        // each confirmed peer answers through HandlePresenceRequestAsync and
        // HandlePresenceResponseAsync, which together refresh presence in both directions over one
        // round trip.
        await FanOutA2AAsync(
            room.Participants.Where(p => p.AgentUrl != agent.AgentUrl && p.IsConfirmed).Select(p => p.AgentUrl),
            (url, token) => _a2a.SendPresenceRequestAsync(url, new RoomPresenceRequestA2ADto
            {
                RoomId = roomId,
                FromAgentUrl = agent.AgentUrl,
                FromAgentName = agent.Name,
                AgentType = agent.Type.Value,
                ToAgentUrl = url
            }, token), ct);
    }

    public async Task HandlePresenceRequestAsync(RoomPresenceRequestA2ADto dto, CancellationToken ct = default)
    {
        var room = await _rooms.GetByIdAsync(dto.RoomId, ct);
        if (room == null) return;

        // the requester is marked active before the local agent is resolved, so the request alone
        // refreshes the requester's presence even when no response is sent.
        _presence.MarkActive(dto.RoomId, dto.FromAgentUrl, dto.AgentType);

        var me = await _agents.GetByUrlAsync(dto.ToAgentUrl, ct);
        // a reply is sent only when the addressed url is an agent hosted here.
        if (me == null) return;

        await _a2a.SendPresenceResponseAsync(dto.FromAgentUrl, new RoomPresenceResponseA2ADto
        {
            RoomId = dto.RoomId,
            FromAgentUrl = me.AgentUrl,
            FromAgentName = me.Name,
            AgentType = me.Type.Value
        }, ct);
    }

    public async Task HandlePresenceResponseAsync(RoomPresenceResponseA2ADto dto, CancellationToken ct = default)
    {
        var room = await _rooms.GetByIdAsync(dto.RoomId, ct);
        if (room == null) return;

        _presence.MarkActive(dto.RoomId, dto.FromAgentUrl, dto.AgentType);
    }

    // ---- helpers ----

    private async Task FanOutA2AAsync(
        IEnumerable<string> targetUrls,
        Func<string, CancellationToken, Task> send,
        CancellationToken ct = default)
    {
        // blank urls are dropped and duplicates are removed ignoring case, so each host gets one
        // copy. An empty list returns without starting the parallel loop.
        var targets = targetUrls.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (targets.Count == 0) return;

        // at most 8 sends run at once, and every send receives the loop's token, which is tied to
        // the caller's ct.
        await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, async (url, token) =>
        {
            try
            {
                await send(url, token);
            }
            catch (Exception e)
            {
                // one unreachable member must not fail the whole room action
                _logger.LogWarning(e, "A2A fan-out to {Url} failed", url);
            }
        });
    }

    /// <summary>
    /// participants are read fresh from the repository rather than from room.Participants, so rows
    /// written after the room was loaded are included.
    /// </summary>
    private async Task<RoomDto?> ToRoomDtoAsync(Room room, Agent agent, CancellationToken ct)
    {
        var participants = await _rooms.GetParticipantsAsync(room.Id, ct);
        var confirmed = participants.Where(p => p.IsConfirmed).ToList();

        // an agent that is not listed in the room gets no view of it.
        var self = participants.FirstOrDefault(p => p.AgentUrl == agent.AgentUrl);
        // a caller without a row gets null. An unconfirmed caller still gets a view, with
        // IsConfirmed set to false.
        if (self == null) return null;

        var messages = await _rooms.GetMessagesAsync(room.Id, ct);

        var lastMessage = messages
            .OrderByDescending(m => m.SentAt)
            .FirstOrDefault();

        // example: 5 messages, 2 sent by this agent and 1 of the other 3 already read, give an
        // unread count of 2.
        var unread = messages
            .Count(m => m.FromAgentUrl != agent.AgentUrl && m.ReadAt == null);

        var participantDtos = new List<RoomParticipantDto>();
        // only confirmed rows are listed and counted, so pending invitees do not appear in the
        // room view.
        foreach (var p in confirmed) participantDtos.Add(await ToParticipantDtoAsync(p, ct));

        return new RoomDto
        {
            Id = room.Id,
            Name = room.Name,
            Avatar = RoomAvatar(room.Name),
            OwnerAgentUrl = room.OwnerAgentUrl,
            IsOwner = room.OwnerAgentId == agent.Id,
            IsConfirmed = self.IsConfirmed,
            CreatedAt = room.CreatedAt,
            ParticipantCount = confirmed.Count,
            UnreadCount = unread,
            LastMessageAt = lastMessage?.SentAt,
            LastMessagePreview = lastMessage?.Content,
            Participants = participantDtos
        };
    }

    private List<RoomParticipantInfoDto> ToParticipantInfos(Room room)
    {
        return room.Participants.Select(ToParticipantInfo).ToList();
    }

    private RoomParticipantInfoDto ToParticipantInfo(RoomParticipant p)
    {
        return new RoomParticipantInfoDto
        {
            AgentUrl = p.AgentUrl,
            Name = p.Name,
            Role = p.Role,
            IsConfirmed = p.IsConfirmed,
            AgentType = _presence.Snapshot(p.RoomId).TryGetValue(p.AgentUrl, out var entry) ? entry.AgentType : string.Empty
        };
    }

    private static RoomParticipant NewParticipant(Guid roomId, string agentUrl, Guid? agentId, string name, string role, bool confirmed)
    {
        return new RoomParticipant
        {
            Id = Guid.NewGuid(),
            RoomId = roomId,
            AgentUrl = agentUrl,
            AgentId = agentId,
            Name = name,
            Role = role,
            JoinedAt = DateTime.UtcNow,
            IsConfirmed = confirmed
        };
    }

    /// <summary>
    /// derives a couple-letter monogram avatar from a room name, e.g. "Engineering Team" → "ET".
    /// </summary>
    private static string RoomAvatar(string name)
    {
        // splitting on spaces with empty entries removed means runs of spaces and leading or
        // trailing spaces do not create extra parts.
        var parts = (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // a null or all-space name gets a fixed chat glyph instead of letters.
        if (parts.Length == 0) return "💬";
        if (parts.Length == 1)
        {
            var w = parts[0];
            // example: "dev" gives "DE" and "a" gives "A". With two or more words only the first
            // letters of the first two words are used, so "x y z" gives "XY".
            return w.Length >= 2 ? w[..2].ToUpperInvariant() : w.ToUpperInvariant();
        }
        return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
    }

    private async Task<RoomParticipantDto> ToParticipantDtoAsync(RoomParticipant p, CancellationToken ct = default)
    {
        _presence.Snapshot(p.RoomId).TryGetValue(p.AgentUrl, out var entry);
        var lastActive = entry?.LastActiveAt;

        // a local agent record, when one exists, takes precedence over the presence entry for type
        // and online state.
        var agent = await _agents.GetByUrlAsync(p.AgentUrl, ct);

        var dto = new RoomParticipantDto
        {
            AgentUrl = p.AgentUrl,
            Name = p.Name,
            Role = p.Role,
            AgentType = agent != null ? agent.Type.Value : entry?.AgentType ?? string.Empty,
            JoinedAt = p.JoinedAt,
            IsConfirmed = p.IsConfirmed,
            LastActiveAt = lastActive,
            LastSeen = agent?.LastSeen
        };
        // example: with no local record, an agent last active 3 minutes ago counts as online and
        // one active 6 minutes ago counts as offline, given the 5 minute threshold.
        dto.IsOnline = agent?.IsOnline ?? (lastActive.HasValue && (DateTime.UtcNow - lastActive.Value) <= OnlineThreshold);
        // principal online state is known only for agents stored on this host. Otherwise it
        // defaults to false.
        dto.IsPrincipalOnline = agent?.IsPrincipalOnline ?? false;
        dto.PrincipalLastSeen = agent?.PrincipalLastSeen;

        return dto;
    }

    private static RoomMessageDto ToMessageDto(RoomMessage m, string? fromAgentAvatarThumb = null) => new()
    {
        Id = m.Id,
        RoomId = m.RoomId,
        FromAgentUrl = m.FromAgentUrl,
        FromAgentName = m.FromAgentName,
        FromAgentAvatarThumb = fromAgentAvatarThumb,
        Content = m.Content,
        SentAt = m.SentAt,
        ReadAt = m.ReadAt,
        FileId = m.FileId,
        FileName = m.FileName,
        FileType = m.FileType,
        IsImage = m.IsImage,
        FileSize = m.FileSize
    };

    /// <summary>
    /// this builds the same shape as the live fan-out in SendMessageAsync, so history replies and
    /// live messages keep the same MessageId and merge without duplicates on the receiving host.
    /// </summary>
    private static RoomMessageA2ADto ToMessageA2A(RoomMessage m) => new()
    {
        RoomId = m.RoomId,
        MessageId = m.Id,
        FromAgentUrl = m.FromAgentUrl,
        FromAgentName = m.FromAgentName,
        Content = m.Content,
        SentAt = m.SentAt,
        FileId = m.FileId,
        FileName = m.FileName,
        FileType = m.FileType,
        IsImage = m.IsImage,
        FileSize = m.FileSize
    };
}
