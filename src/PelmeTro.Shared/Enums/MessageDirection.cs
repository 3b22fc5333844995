namespace PelmeTro.Shared.Enums;

/// <summary>Direction of a mailbox message as seen by its owning agent.</summary>
public enum MessageDirection
{
    Incoming,
    Outgoing
}
