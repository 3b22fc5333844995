namespace PelmeTro.Shared;

/// <summary>Keys of <see cref="ServerStrings"/> entries.</summary>
public static class ServerStringKeys
{
    public const string Invoke_UnknownType = "Invoke.UnknownType";
}
