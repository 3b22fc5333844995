/*
 * Keeps rooms and room messages in two concurrent dictionaries keyed by Id, while each room's
 * participant list lives on the Room object itself. Participant reads return a copy and
 * participant edits run under a lock on that list, so a caller never enumerates it while another
 * thread changes it. Deleting a room also drops its messages; participant operations on an unknown
 * room return empty or do nothing.
 */
using System.Collections.Concurrent;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.InMemory;

/// <summary>
/// Thread-safe in-memory <see cref="IRoomRepository"/>; participants keep their insertion order.
/// Data lives until the process ends.
/// </summary>
public sealed class InMemoryRoomRepository : IRoomRepository
{
    private readonly ConcurrentDictionary<Guid, Room> _rooms = new();
    private readonly ConcurrentDictionary<Guid, RoomMessage> _messages = new();

    public Task AddAsync(Room room, CancellationToken ct = default)
    {
        _rooms[room.Id] = room;
        return Task.CompletedTask;
    }

    public Task<Room?> GetByIdAsync(Guid roomId, CancellationToken ct = default)
        => Task.FromResult(_rooms.GetValueOrDefault(roomId));

    /// <summary>
    /// Participants are part of the stored Room, so this is the same lookup as GetByIdAsync.
    /// </summary>
    public Task<Room?> GetWithParticipantsAsync(Guid roomId, CancellationToken ct = default) => GetByIdAsync(roomId, ct);

    /// <summary>
    /// Scans every room and copies each participant list to test membership.
    /// </summary>
    public Task<IReadOnlyList<Room>> GetByParticipantUrlAsync(string agentUrl, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Room>>(_rooms.Values.Where(r => Participants(r.Id).Any(p => p.AgentUrl == agentUrl)).ToList());

    public Task DeleteAsync(Room room, CancellationToken ct = default)
    {
        _rooms.TryRemove(room.Id, out _);
        // Removes each message whose RoomId matches, so the room's messages go with it.
        foreach (var message in _messages.Values.Where(m => m.RoomId == room.Id))
            _messages.TryRemove(message.Id, out _);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<RoomParticipant>> GetParticipantsAsync(Guid roomId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<RoomParticipant>>(Participants(roomId));

    public Task<RoomParticipant?> GetParticipantAsync(Guid roomId, string agentUrl, CancellationToken ct = default)
        => Task.FromResult(Participants(roomId).FirstOrDefault(p => p.AgentUrl == agentUrl));

    /// <summary>
    /// No duplicate check: adding the same participant twice leaves two entries.
    /// </summary>
    public Task AddParticipantAsync(RoomParticipant participant, CancellationToken ct = default)
        => Change(participant, list => list.Add(participant));

    public Task UpdateParticipantAsync(RoomParticipant participant, CancellationToken ct = default)
        => Change(participant, list =>
        {
            // Matches by participant Id; if none matches, the update is dropped rather than
            // appended.
            var index = list.FindIndex(p => p.Id == participant.Id);
            if (index >= 0) list[index] = participant;
        });

    /// <summary>
    /// RemoveAll drops every entry with that Id, duplicates included.
    /// </summary>
    public Task RemoveParticipantAsync(RoomParticipant participant, CancellationToken ct = default)
        => Change(participant, list => list.RemoveAll(p => p.Id == participant.Id));

    public Task AddMessageAsync(RoomMessage message, CancellationToken ct = default)
    {
        _messages[message.Id] = message;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<RoomMessage>> GetMessagesAsync(Guid roomId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<RoomMessage>>(_messages.Values.Where(m => m.RoomId == roomId).OrderBy(m => m.SentAt).ToList());

    /// <summary>
    /// Only messages from other senders that have no ReadAt yet get the current time; the reader's
    /// own messages and earlier read times are left as they are.
    /// </summary>
    public Task MarkMessagesReadAsync(Guid roomId, string readerUrl, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        foreach (var message in _messages.Values.Where(m => m.RoomId == roomId && m.FromAgentUrl != readerUrl && m.ReadAt is null))
            message.ReadAt = now;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies under the list's lock so the caller can enumerate freely; an unknown room yields a
    /// new empty list.
    /// </summary>
    private List<RoomParticipant> Participants(Guid roomId)
    {
        if (!_rooms.TryGetValue(roomId, out var room)) return new List<RoomParticipant>();
        lock (room.Participants) return room.Participants.ToList();
    }

    /// <summary>
    /// Locates the room by the participant's RoomId and runs the edit under the same lock
    /// Participants uses; if the room is not stored, the change is skipped.
    /// </summary>
    private Task Change(RoomParticipant participant, Action<List<RoomParticipant>> change)
    {
        if (_rooms.TryGetValue(participant.RoomId, out var room))
        {
            lock (room.Participants) change(room.Participants);
        }

        return Task.CompletedTask;
    }
}
