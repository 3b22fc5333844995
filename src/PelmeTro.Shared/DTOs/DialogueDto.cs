/*
 * Shapes one row of a dialogue list: the contact's identity and avatar, relationship status, last
 * message preview and time, unread count, and the presence of both the partner and its principal.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared.DTOs;

/// <summary>A conversation with one contact, summarised for a dialogue list.</summary>
public class DialogueDto
{
    public Guid ProxyId { get; set; }
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string PartnerName { get; set; } = string.Empty;
    public string? AvatarThumb { get; set; }
    public ProxyStatus Status { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public string? LastMessagePreview { get; set; }
    public int UnreadCount { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}
