namespace PelmeTro.Shared.Enums;

/// <summary>Source of an entry in the unified feed.</summary>
public enum UnifiedMessageKind
{
    Personal,
    Room
}
