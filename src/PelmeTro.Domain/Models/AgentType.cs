namespace PelmeTro.Domain.Models;

/// <summary>Kind of agent or principal, e.g. "person" or "bot".</summary>
public readonly record struct AgentType(string Value);
