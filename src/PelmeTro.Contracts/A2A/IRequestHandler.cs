namespace PelmeTro.Contracts.A2A;

/// <summary>Answers A2A invoke requests addressed to this node.</summary>
public interface IRequestHandler
{
    Task<AgentRequestResult> HandleRequestAsync(IncomingRequest request, CancellationToken cancellationToken = default);
}

/// <summary>An A2A invoke request: its type and its JSON payload.</summary>
public class IncomingRequest
{
    public string Type { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
}

/// <summary>Outcome of an A2A request; the values are the HTTP status codes.</summary>
public enum AgentRequestStatus
{
    Ok = 200,
    BadRequest = 400,
    NotFound = 404,
    Conflict = 409,
    InternalError = 500
}

/// <summary>Answer to an A2A request: a JSON body on success, else an error message.</summary>
public sealed class AgentRequestResult
{
    public bool Success { get; private init; }
    public AgentRequestStatus Status { get; private init; }
    public string? Body { get; private init; }
    public string? Error { get; private init; }

    public static AgentRequestResult Ok(string json) => new() { Success = true, Status = AgentRequestStatus.Ok, Body = json };

    public static AgentRequestResult Fail(string message, AgentRequestStatus status) => new() { Status = status, Error = message };
}
