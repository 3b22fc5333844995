namespace PelmeTro.Contracts;

/// <summary>Kind of relationship between two agents, e.g. "common".</summary>
public readonly record struct RelationType(string Value);
