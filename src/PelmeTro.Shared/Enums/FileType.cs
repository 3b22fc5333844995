namespace PelmeTro.Shared.Enums;

/// <summary>Category of an attachment, derived from its extension.</summary>
public enum FileType
{
    Image,
    Document,
    Archive,
    Executable,
    Other
}
