namespace PelmeTro.Shared.Enums;

/// <summary>State of a relationship (proxy) with a remote agent.</summary>
public enum ProxyStatus
{
    Pending,
    Trusted,
    Untrusted,
    Blocked,
    Deactivated
}
