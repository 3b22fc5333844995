/*
 * Persistence for rooms, their member rows and their posts. Members are addressed by room id plus
 * agent URL, not by their own Guid.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Rooms, their participants and their messages.</summary>
public interface IRoomRepository
{
    Task AddAsync(Room room, CancellationToken ct = default);
    Task<Room?> GetByIdAsync(Guid roomId, CancellationToken ct = default);
    /// <summary>
    /// Unlike GetByIdAsync, this also fills Room.Participants.
    /// </summary>
    Task<Room?> GetWithParticipantsAsync(Guid roomId, CancellationToken ct = default);
    /// <summary>
    /// This finds rooms by a member's URL, so it also returns rooms whose participant is a remote
    /// agent.
    /// </summary>
    Task<IReadOnlyList<Room>> GetByParticipantUrlAsync(string agentUrl, CancellationToken ct = default);

    /// <summary>Drops the room with its participants and messages.</summary>
    Task DeleteAsync(Room room, CancellationToken ct = default);

    Task<IReadOnlyList<RoomParticipant>> GetParticipantsAsync(Guid roomId, CancellationToken ct = default);
    /// <summary>
    /// Room id and agent URL together identify one member row.
    /// </summary>
    Task<RoomParticipant?> GetParticipantAsync(Guid roomId, string agentUrl, CancellationToken ct = default);
    Task AddParticipantAsync(RoomParticipant participant, CancellationToken ct = default);
    Task UpdateParticipantAsync(RoomParticipant participant, CancellationToken ct = default);
    Task RemoveParticipantAsync(RoomParticipant participant, CancellationToken ct = default);

    Task AddMessageAsync(RoomMessage message, CancellationToken ct = default);
    /// <summary>
    /// A room's messages are read back as a whole list, with no paging.
    /// </summary>
    Task<IReadOnlyList<RoomMessage>> GetMessagesAsync(Guid roomId, CancellationToken ct = default);

    /// <summary>Sets ReadAt on the room's unread messages from senders other than <paramref name="readerUrl"/>.</summary>
    Task MarkMessagesReadAsync(Guid roomId, string readerUrl, CancellationToken ct = default);
}
