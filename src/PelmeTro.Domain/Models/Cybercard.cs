namespace PelmeTro.Domain.Models;

/// <summary>Public card of an agent: address, principal, key and free-form properties.</summary>
public class Cybercard
{
    public string AgentUrl { get; set; } = string.Empty;
    public string PrincipalName { get; set; } = string.Empty;
    public AgentType PrincipalType { get; set; }
    public string? PublicKey { get; set; }
    /// <summary>
    /// GetProperty matches by exact runtime type with no conversion: a stored int read as long, or
    /// a null value, yields the default.
    /// </summary>
    public Dictionary<string, object?> Properties { get; set; } = new();

    /// <summary>The property <paramref name="key"/> as <typeparamref name="T"/>, else <paramref name="defaultValue"/>.</summary>
    public T? GetProperty<T>(string key, T? defaultValue = default)
        => Properties.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
}
