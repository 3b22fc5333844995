namespace PelmeTro.Shared;

/// <summary>Marker type of the server's localized strings (ServerStrings.resx).</summary>
public sealed class ServerStrings
{
}
