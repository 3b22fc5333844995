namespace PelmeTro.Communication.Models;

/// <summary>Helpers for A2A agent addresses.</summary>
public static class A2AAddressing
{
    /// <summary>True for an absolute http(s) URL whose path ends in the segment "invoke".</summary>
    public static bool IsInvokeUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
           && uri.AbsolutePath.TrimEnd('/').Split('/')[^1].Equals("invoke", StringComparison.OrdinalIgnoreCase);
}
