/*
 * Implements the three sender ports over one HttpClient. Each public method pairs its DTO with a
 * constant from A2ARequestTypes and passes both to PostAsync. Only the direct-message relay and
 * the room invite go through TrySendAsync and return a bool; every other send goes through
 * SendAsync. The client comes from the caller and is never disposed here, so one client can back
 * several senders.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelmeTro.Communication.Models;
using PelmeTro.Contracts;
using PelmeTro.Contracts.A2A;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Communication.Core;

/// <summary>
/// A2A transport over HTTP: every send POSTs an <see cref="IncomingRequest"/> (its type and the DTO as
/// payload) as JSON to the target agent URL. Sends that answer a bool are true for a 2xx answer and false
/// when the node can't be reached or refuses; the others throw on failure.
/// </summary>
public sealed class HttpA2ASender : IA2AMessageSender, IRoomA2ASender, IHandshakeResponseSender
{
    private readonly HttpClient _http;

    public HttpA2ASender(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// This has the same name as the room SendMessageAsync below, and the DTO type picks the
    /// overload. Only this one returns a bool; the room version throws on failure.
    /// </summary>
    public Task<bool> SendMessageAsync(string targetAgentUrl, AgentMessageDto message, CancellationToken ct = default)
        => TrySendAsync(targetAgentUrl, A2ARequestTypes.MessageRelay, message, ct);

    public Task SendReadReceiptAsync(string targetAgentUrl, ReadReceiptDto receipt, CancellationToken ct = default)
        => SendAsync(targetAgentUrl, A2ARequestTypes.ReadReceipt, receipt, ct);

    public Task SendResponseAsync(string targetAgentUrl, AgentResponseCallbackDto response, CancellationToken ct = default)
        => SendAsync(targetAgentUrl, A2ARequestTypes.HandshakeResponse, response, ct);

    public Task<bool> SendInviteAsync(string targetUrl, RoomInviteA2ADto dto, CancellationToken ct = default)
        => TrySendAsync(targetUrl, A2ARequestTypes.RoomInvite, dto, ct);

    public Task SendInviteResponseAsync(string targetUrl, RoomInviteResponseA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomInviteResponse, dto, ct);

    public Task SendMemberAddedAsync(string targetUrl, RoomMemberAddedA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomMemberAdded, dto, ct);

    public Task SendMessageAsync(string targetUrl, RoomMessageA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomMessage, dto, ct);

    public Task SendRemoveAsync(string targetUrl, RoomRemoveA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomRemove, dto, ct);

    public Task SendDeleteAsync(string targetUrl, RoomDeleteA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomDelete, dto, ct);

    public Task SendLeaveAsync(string targetUrl, RoomLeaveA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomLeave, dto, ct);

    public Task SendHistoryRequestAsync(string targetUrl, RoomHistoryRequestA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomHistoryRequest, dto, ct);

    public Task SendHistoryResponseAsync(string targetUrl, RoomHistoryResponseA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomHistoryResponse, dto, ct);

    public Task SendPresenceRequestAsync(string targetUrl, RoomPresenceRequestA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomPresenceRequest, dto, ct);

    public Task SendPresenceResponseAsync(string targetUrl, RoomPresenceResponseA2ADto dto, CancellationToken ct = default)
        => SendAsync(targetUrl, A2ARequestTypes.RoomPresenceResponse, dto, ct);

    /// <summary>
    /// Only HttpRequestException becomes false, so cancellation and serialization errors still
    /// propagate. A reachable node answering 404 or 500 also yields false, because
    /// IsSuccessStatusCode is true only for 2xx.
    /// </summary>
    private async Task<bool> TrySendAsync(string targetUrl, string type, object payload, CancellationToken ct)
    {
        try
        {
            // The response is disposed at once, since only its status code is read.
            using var response = await PostAsync(targetUrl, type, payload, ct);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws HttpRequestException for any non-2xx answer, for example the
    /// 500 a node returns when its handler throws.
    /// </summary>
    private async Task SendAsync(string targetUrl, string type, object payload, CancellationToken ct)
    {
        using var response = await PostAsync(targetUrl, type, payload, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The payload is serialized to a string first and carried in PayloadJson, so the wire body is
    /// JSON inside JSON, such as {"type":"read-receipt","payloadJson":"{\"fromAgentUrl\":...}"}.
    /// Both layers use ContractJson's camelCase names.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string targetUrl, string type, object payload, CancellationToken ct)
        => _http.PostAsJsonAsync(
            targetUrl,
            new IncomingRequest { Type = type, PayloadJson = JsonSerializer.Serialize(payload, ContractJson.Options) },
            ContractJson.Options,
            ct);
}
