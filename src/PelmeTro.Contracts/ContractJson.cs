using System.Text.Json;

namespace PelmeTro.Contracts;

/// <summary>JSON settings shared by every A2A payload: web defaults (camelCase, case-insensitive).</summary>
public static class ContractJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
