/*
 * Every constant is already lower-case and trimmed, so a type compared after Normalize matches
 * exactly. For example, Normalize("  Room.Message ") gives "room.message", which equals
 * RoomMessage. A type sent without normalizing must use the constant's exact spelling.
 */
namespace PelmeTro.Contracts.A2A;

/// <summary>The A2A request types a node answers, in their normalized (lower-case) form.</summary>
public static class A2ARequestTypes
{
    public const string Ping = "ping";
    public const string GetInfo = "getinfo";
    public const string Echo = "echo";
    public const string HandshakeInvite = "handshake.invite";
    public const string HandshakeResponse = "handshake.response";
    public const string RelationRequest = "relation.request";
    public const string RelationResponse = "relation.response";
    /// <summary>
    /// The value uses the handshake prefix, although the constant name does not.
    /// </summary>
    public const string UriChanged = "handshake.uri-changed";
    public const string MessageRelay = "message.relay";
    /// <summary>
    /// This is the one type with no dotted prefix.
    /// </summary>
    public const string ReadReceipt = "read-receipt";
    public const string RoomInvite = "room.invite";
    public const string RoomInviteResponse = "room.invite-response";
    public const string RoomMemberAdded = "room.member-added";
    public const string RoomMessage = "room.message";
    public const string RoomRemove = "room.remove";
    public const string RoomDelete = "room.delete";
    public const string RoomLeave = "room.leave";
    public const string RoomHistoryRequest = "room.history-request";
    public const string RoomHistoryResponse = "room.history-response";
    public const string RoomPresenceRequest = "room.presence-request";
    public const string RoomPresenceResponse = "room.presence-response";

    /// <summary>Null becomes "", anything else is trimmed and lower-cased.</summary>
    public static string Normalize(string? type) => (type ?? string.Empty).Trim().ToLowerInvariant();
}
