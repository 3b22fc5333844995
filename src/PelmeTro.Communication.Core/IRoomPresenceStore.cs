namespace PelmeTro.Communication.Core;

/// <summary>
/// Singleton in-memory presence cache keyed by roomId → AgentUrl. Presence is
/// ephemeral by design — it is rebuilt from incoming envelopes and never
/// persisted, so a restart simply resets the cache to what the local agent
/// knows about its own records.
/// </summary>
public interface IRoomPresenceStore
{
    /// <summary>Record a participant as active with a fresh LastSeen.</summary>
    void MarkActive(Guid roomId, string agentUrl, string agentType);

    /// <summary>Remove a participant entirely (e.g. on Leave / remote Remove).</summary>
    void Remove(Guid roomId, string agentUrl);

    /// <summary>Drop all presence entries for a room (e.g. on room delete).</summary>
    void RemoveRoom(Guid roomId);

    /// <summary>
    /// Immutable snapshot of the current presence map for <paramref name="roomId"/>.
    /// Safe to read without locking once returned.
    /// </summary>
    IReadOnlyDictionary<string, RoomPresenceEntry> Snapshot(Guid roomId);

    /// <summary>
    /// Pre-seed a participant as Unknown — called from <c>RoomService</c>
    /// whenever a record is persisted locally (owner seed, InviteAsync,
    /// HandleInviteAsync, HandleMemberAddedAsync) so that both sides of the
    /// signaling plane know about the membership before any envelope is
    /// exchanged. <see cref="Seed"/> is idempotent and never downgrades an
    /// existing Active entry.
    /// </summary>
    void Seed(Guid roomId, string agentUrl, string agentType);
}
