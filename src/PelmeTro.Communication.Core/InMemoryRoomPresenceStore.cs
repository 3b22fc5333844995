using System.Collections.Concurrent;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Запись о присутствии: дата последней активности агента в комнате и его тип.
/// null в LastActiveAt — агент ещё не отмечался активным в этой комнате.
/// </summary>
public sealed class RoomPresenceEntry
{
    public DateTime? LastActiveAt { get; set; }
    public string AgentType { get; set; } = string.Empty;
}

/// <summary>
/// In-memory хранилище присутствия участников комнат: RoomId → (AgentUrl → запись).
/// Чистка — Remove (участник) и RemoveRoom (комната целиком); данные живут до перезапуска процесса.
/// </summary>
public sealed class InMemoryRoomPresenceStore : IRoomPresenceStore
{
    /// <summary>
    /// Inner keys are agent URLs compared case-sensitively, so URLs that differ only in case get
    /// separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, RoomPresenceEntry>> _rooms = new();

    /// <summary>
    /// Регистрирует участника комнаты без отметки активности (LastActiveAt не меняется);
    /// тип агента обновляется, если задан.
    /// </summary>
    public void Seed(Guid roomId, string agentUrl, string agentType)
    {
        // Blank URLs are ignored; a blank or null type keeps the stored one.
        if (string.IsNullOrWhiteSpace(agentUrl)) return;

        var agents = _rooms.GetOrAdd(roomId, _ => new ConcurrentDictionary<string, RoomPresenceEntry>());
        var entry = agents.GetOrAdd(agentUrl, _ => new RoomPresenceEntry());
        if (!string.IsNullOrWhiteSpace(agentType))
            entry.AgentType = agentType;
    }

    /// <summary>
    /// Unlike Seed, this stamps the current UTC time; a blank or null type keeps the stored one.
    /// </summary>
    public void MarkActive(Guid roomId, string agentUrl, string agentType)
    {
        if (string.IsNullOrWhiteSpace(agentUrl)) return;

        var agents = _rooms.GetOrAdd(roomId, _ => new ConcurrentDictionary<string, RoomPresenceEntry>());
        var entry = agents.GetOrAdd(agentUrl, _ => new RoomPresenceEntry());
        entry.LastActiveAt = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(agentType))
            entry.AgentType = agentType;
    }

    public void Remove(Guid roomId, string agentUrl)
    {
        // An unknown room or agent is a no-op.
        if (_rooms.TryGetValue(roomId, out var agents))
            agents.TryRemove(agentUrl, out _);
    }

    public void RemoveRoom(Guid roomId) => _rooms.TryRemove(roomId, out _);

    /// <summary>
    /// Копия записей присутствия комнаты; пустой словарь, если комната неизвестна.
    /// </summary>
    public IReadOnlyDictionary<string, RoomPresenceEntry> Snapshot(Guid roomId)
    {
        if (!_rooms.TryGetValue(roomId, out var agents)) return new Dictionary<string, RoomPresenceEntry>();
        // The dictionary is copied but the entries are the same instances, so later MarkActive
        // calls show through an earlier snapshot.
        return new Dictionary<string, RoomPresenceEntry>(agents);
    }
}
