/*
 * Routes an incoming agent-to-agent request by its normalized type and turns the outcome into an
 * AgentRequestResult whose body is JSON. Probes (ping, getinfo, echo) are answered inline.
 * Handshake, relation and URI-change payloads go to HandshakeEngine, message relay and read
 * receipts go to ICommunicator, and room payloads go to the optional IRoomService through one
 * generic helper. Each handler that reads a payload uses Deserialize, which turns blank or
 * malformed JSON into null, so the handler answers BadRequest instead of throwing. Domain statuses
 * are mapped onto NotFound, BadRequest, Conflict or InternalError, and any status a handler does
 * not list becomes InternalError.
 */
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using PelmeTro.Contracts;
using PelmeTro.Contracts.A2A;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Services;
using PelmeTro.Shared;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Dispatches incoming A2A method invocations to handshake and relationship handlers.
/// </summary>
public sealed class AgentInvokeDispatcher : IRequestHandler
{
    /// <summary>
    /// Identity of this agent, echoed back by the ping and getinfo probes.
    /// </summary>
    private readonly string _did;
    private readonly string _name;
    private readonly HandshakeEngine _handshake;
    private readonly ICommunicator _communicator;
    private readonly ILogger<AgentInvokeDispatcher> _logger;
    /// <summary>
    /// Optional. When null, HandleRoomAsync rejects every room request before calling its lambda,
    /// so the null-forgiving _rooms! in those lambdas is only dereferenced when a room service
    /// exists.
    /// </summary>
    private readonly IRoomService? _rooms;
    private readonly IStringLocalizer<ServerStrings> _localizer;
    /// <summary>
    /// Optional. When null, a duplicate invite for a confirmed relationship is not re-confirmed,
    /// but it still gets the Conflict answer.
    /// </summary>
    private readonly IHandshakeResponseSender? _responseSender;

    public AgentInvokeDispatcher(
        string did,
        string name,
        HandshakeEngine handshake,
        ICommunicator communicator,
        ILogger<AgentInvokeDispatcher> logger,
        IRoomService? rooms = null,
        IStringLocalizer<ServerStrings>? localizer = null,
        IHandshakeResponseSender? responseSender = null)
    {
        _did = did;
        _name = name;
        _handshake = handshake;
        _communicator = communicator;
        _logger = logger;
        _rooms = rooms;
        // Falls back to a locally created localizer so _localizer is never null; only the
        // unknown-type reply is localized, and every other failure text below is a fixed English
        // string.
        _localizer = localizer ?? ServerStringsLocalizer.CreateLocalizer();
        _responseSender = responseSender;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null request. Each other outcome, including unknown types
    /// and bad payloads, comes back as a result rather than an exception, except for exceptions
    /// raised inside the engine, communicator or room service.
    /// </summary>
    public async Task<AgentRequestResult> HandleRequestAsync(IncomingRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var normalizedType = A2ARequestTypes.Normalize(request.Type);

        // The type is lowercased after normalizing, so each A2ARequestTypes case matches only if
        // its constant equals that lowercased form.
        switch (normalizedType.ToLowerInvariant())
        {
            case "ping":
                return AgentRequestResult.Ok(JsonSerializer.Serialize(new { status = "pong", did = _did }, ResponseJson));

            case "getinfo":
                return AgentRequestResult.Ok(JsonSerializer.Serialize(new { did = _did, name = _name }, ResponseJson));

            case "echo":
                // The payload is returned as-is without parsing it, so any non-blank text is
                // echoed even if it is not valid JSON; null or whitespace becomes "{}".
                return AgentRequestResult.Ok(string.IsNullOrWhiteSpace(request.PayloadJson) ? "{}" : request.PayloadJson);

            case A2ARequestTypes.HandshakeInvite:
                return await HandleHandshakeInviteAsync(request, cancellationToken);

            case A2ARequestTypes.HandshakeResponse:
                return await HandleHandshakeResponseAsync(request, cancellationToken);

            case A2ARequestTypes.RelationRequest:
                return await HandleRelationRequestAsync(request, cancellationToken);

            case A2ARequestTypes.RelationResponse:
                return await HandleRelationResponseAsync(request, cancellationToken);

            case A2ARequestTypes.UriChanged:
                return await HandleUriChangedAsync(request, cancellationToken);

            case A2ARequestTypes.MessageRelay:
                return await HandleMessageAsync(request, cancellationToken);

            case A2ARequestTypes.ReadReceipt:
                return await HandleReadReceiptAsync(request, cancellationToken);

            case A2ARequestTypes.RoomInvite:
                // Room lambdas capture the outer cancellationToken, because HandleRoomAsync passes
                // only the decoded dto to them.
                return await HandleRoomAsync<RoomInviteA2ADto>(
                    request,
                    dto => _rooms!.HandleInviteAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomInviteResponse:
                return await HandleRoomAsync<RoomInviteResponseA2ADto>(
                    request,
                    dto => _rooms!.HandleInviteResponseAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomMemberAdded:
                return await HandleRoomAsync<RoomMemberAddedA2ADto>(
                    request,
                    dto => _rooms!.HandleMemberAddedAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomMessage:
                return await HandleRoomAsync<RoomMessageA2ADto>(
                    request,
                    dto => _rooms!.HandleMessageAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomRemove:
                return await HandleRoomAsync<RoomRemoveA2ADto>(
                    request,
                    dto => _rooms!.HandleRemoveAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomDelete:
                return await HandleRoomAsync<RoomDeleteA2ADto>(
                    request,
                    dto => _rooms!.HandleDeleteAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomLeave:
                return await HandleRoomAsync<RoomLeaveA2ADto>(
                    request,
                    dto => _rooms!.HandleLeaveAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomHistoryRequest:
                return await HandleRoomAsync<RoomHistoryRequestA2ADto>(
                    request,
                    dto => _rooms!.HandleHistoryRequestAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomHistoryResponse:
                return await HandleRoomAsync<RoomHistoryResponseA2ADto>(
                    request,
                    dto => _rooms!.HandleHistoryResponseAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomPresenceRequest:
                return await HandleRoomAsync<RoomPresenceRequestA2ADto>(
                    request,
                    dto => _rooms!.HandlePresenceRequestAsync(dto, cancellationToken));

            case A2ARequestTypes.RoomPresenceResponse:
                return await HandleRoomAsync<RoomPresenceResponseA2ADto>(
                    request,
                    dto => _rooms!.HandlePresenceResponseAsync(dto, cancellationToken));

            default:
                // Formats the message with the original request.Type, not the normalized one, so
                // the caller sees the type exactly as it was sent.
                return AgentRequestResult.Fail(
                    _localizer[ServerStringKeys.Invoke_UnknownType, request.Type],
                    AgentRequestStatus.BadRequest);
        }
    }

    private async Task<AgentRequestResult> HandleHandshakeInviteAsync(IncomingRequest request, CancellationToken ct)
    {
        var callback = Deserialize<AgentInviteCallbackDto>(request.PayloadJson);
        if (callback == null)
            return AgentRequestResult.Fail("Invalid handshake.invite payload", AgentRequestStatus.BadRequest);

        // The engine decides the outcome; the code after this only reacts to AlreadyExists and
        // then maps the status to a reply.
        var result = await _handshake.ReceiveInviteAsync(callback, ct);

        // If the invite was a duplicate of an already-confirmed relationship (the inviter retried because it
        // never received our earlier confirm, or regenerated a proxy after a state loss), re-send the confirm
        // so the peer can finish its proxy from our stored proxy id. Without this the inviter is stuck on
        // "Invite received, pending" until the user re-confirms by hand.
        if (result.Status == ReceiveInviteStatus.AlreadyExists && result.ProxyId is { } existingProxyId)
        {
            // Re-confirming is best effort and needs both an existing proxy id from the engine and
            // a configured sender.
            if (_responseSender != null)
            {
                // The confirm targets ToAgentUrl, the address the inviter used for us, and is sent
                // back to FromAgentUrl with the stored proxy id, decision "confirm" and relation
                // type "common".
                var confirmation = new AgentResponseCallbackDto
                {
                    ProxyId = existingProxyId,
                    Decision = "confirm",
                    RelationType = new RelationType("common"),
                    Timestamp = DateTime.UtcNow,
                    TargetAgentUrl = callback.ToAgentUrl
                };
                // The confirmation is signed before it is sent. Any failure in either step is
                // logged and swallowed, so the invite request still gets its normal reply below.
                try
                {
                    await _handshake.SignResponseAsync(confirmation, ct);
                    await _responseSender.SendResponseAsync(callback.FromAgentUrl, confirmation, ct);
                    _logger.LogInformation(
                        "HandshakeInvite: re-confirmed existing relationship to {Url} (proxy {ProxyId})",
                        callback.FromAgentUrl, existingProxyId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "HandshakeInvite: re-confirm callback to {Url} failed",
                        callback.FromAgentUrl);
                }
            }
        }

        // AlreadyExists still answers Conflict even after a successful re-confirm, because the
        // peer learns of the relationship through the separate callback. A message from the engine
        // replaces the default failure text.
        return result.Status switch
        {
            ReceiveInviteStatus.Accepted => AgentRequestResult.Ok(
                JsonSerializer.Serialize(new A2AInviteResponseDto
                {
                    Message = "Invite received",
                    ProxyId = result.ProxyId,
                    Status = "pending"
                }, ResponseJson)),
            ReceiveInviteStatus.TargetNotFound => AgentRequestResult.Fail(result.Message ?? "Target not found", AgentRequestStatus.NotFound),
            ReceiveInviteStatus.InvalidSignature => AgentRequestResult.Fail(result.Message ?? "Invalid signature", AgentRequestStatus.BadRequest),
            ReceiveInviteStatus.BlockedByRelationship => AgentRequestResult.Fail(result.Message ?? "Conflict", AgentRequestStatus.Conflict),
            ReceiveInviteStatus.AlreadyExists => AgentRequestResult.Fail(result.Message ?? "Conflict", AgentRequestStatus.Conflict),
            ReceiveInviteStatus.ProxyConflict => AgentRequestResult.Fail(result.Message ?? "Conflict", AgentRequestStatus.Conflict),
            _ => AgentRequestResult.Fail("Unknown invite result", AgentRequestStatus.InternalError)
        };
    }

    private async Task<AgentRequestResult> HandleHandshakeResponseAsync(IncomingRequest request, CancellationToken ct)
    {
        var callback = Deserialize<AgentResponseCallbackDto>(request.PayloadJson);
        if (callback == null)
            return AgentRequestResult.Fail("Invalid handshake.response payload", AgentRequestStatus.BadRequest);

        var result = await _handshake.ReceiveResponseAsync(callback, ct);
        // On Success the reply repeats callback.Decision; for example, a "confirm" decision gives
        // "Callback processed: confirm".
        return result.Status switch
        {
            ReceiveResponseStatus.Success => AgentRequestResult.Ok(
                JsonSerializer.Serialize(new { message = $"Callback processed: {callback.Decision}" }, ResponseJson)),
            ReceiveResponseStatus.ProxyNotFound => AgentRequestResult.Fail(result.Message ?? "Proxy not found", AgentRequestStatus.NotFound),
            ReceiveResponseStatus.InvalidProxyId => AgentRequestResult.Fail(result.Message ?? "Invalid response", AgentRequestStatus.BadRequest),
            ReceiveResponseStatus.InvalidSignature => AgentRequestResult.Fail(result.Message ?? "Invalid response", AgentRequestStatus.BadRequest),
            _ => AgentRequestResult.Fail("Unknown response result", AgentRequestStatus.InternalError)
        };
    }

    private async Task<AgentRequestResult> HandleRelationRequestAsync(IncomingRequest request, CancellationToken ct)
    {
        var callback = Deserialize<RelationRequestCallbackDto>(request.PayloadJson);
        if (callback == null)
            return AgentRequestResult.Fail("Invalid relation.request payload", AgentRequestStatus.BadRequest);

        var result = await _handshake.ReceiveRelationRequestAsync(callback, ct);
        // Every non-success status maps to NotFound, whatever its cause, with the engine's message
        // when it gives one.
        return result.Status == RelationRequestStatus.Success
            ? AgentRequestResult.Ok(JsonSerializer.Serialize(new { message = "Relation confirmation requested" }, ResponseJson))
            : AgentRequestResult.Fail(result.Message ?? "Relation request failed", AgentRequestStatus.NotFound);
    }

    private async Task<AgentRequestResult> HandleRelationResponseAsync(IncomingRequest request, CancellationToken ct)
    {
        var callback = Deserialize<RelationResponseCallbackDto>(request.PayloadJson);
        if (callback == null)
            return AgentRequestResult.Fail("Invalid relation.response payload", AgentRequestStatus.BadRequest);

        var result = await _handshake.ReceiveRelationResponseAsync(callback, ct);
        // As with relation requests, every non-success status is reported as NotFound.
        return result.Status == RelationResponseStatus.Success
            ? AgentRequestResult.Ok(JsonSerializer.Serialize(new { message = $"Relation response processed: {callback.Decision}" }, ResponseJson))
            : AgentRequestResult.Fail(result.Message ?? "Relation response failed", AgentRequestStatus.NotFound);
    }

    private async Task<AgentRequestResult> HandleUriChangedAsync(IncomingRequest request, CancellationToken ct)
    {
        var payload = Deserialize<AgentUriChangeDto>(request.PayloadJson);
        if (payload == null)
            return AgentRequestResult.Fail("Invalid handshake.uri-changed payload", AgentRequestStatus.BadRequest);

        // The reply is Ok even when no proxy matched; for example, an updatedCount of 0 gives "URI
        // change acknowledged, 0 proxies updated".
        var updatedCount = await _handshake.ApplyUriChangeAsync(payload, ct);
        return AgentRequestResult.Ok(JsonSerializer.Serialize(new { message = $"URI change acknowledged, {updatedCount} proxies updated" }, ResponseJson));
    }

    private async Task<AgentRequestResult> HandleMessageAsync(IncomingRequest request, CancellationToken ct)
    {
        var message = Deserialize<AgentMessageDto>(request.PayloadJson);
        if (message == null)
            return AgentRequestResult.Fail("Invalid message.relay payload", AgentRequestStatus.BadRequest);

        var result = await _communicator.ReceiveAsync(message, ct);
        // Only Stored is a success, and its reply carries the new message id.
        if (result.Status == ReceiveStatus.Stored)
            return AgentRequestResult.Ok(JsonSerializer.Serialize(new { messageId = result.MessageId }, ResponseJson));

        // ReceiverNotFound names the ToAgentUrl the sender used. Blocked answers BadRequest here,
        // while a blocked invite answers Conflict.
        return result.Status switch
        {
            ReceiveStatus.ReceiverNotFound => AgentRequestResult.Fail($"Agent '{message.ToAgentUrl}' not found", AgentRequestStatus.NotFound),
            ReceiveStatus.Blocked => AgentRequestResult.Fail(result.Detail ?? "Relationship blocked", AgentRequestStatus.BadRequest),
            ReceiveStatus.InvalidSignature => AgentRequestResult.Fail("Invalid message signature", AgentRequestStatus.BadRequest),
            _ => AgentRequestResult.Fail("Message receive failed", AgentRequestStatus.InternalError)
        };
    }

    private async Task<AgentRequestResult> HandleReadReceiptAsync(IncomingRequest request, CancellationToken ct)
    {
        var receipt = Deserialize<ReadReceiptDto>(request.PayloadJson);
        if (receipt == null)
            return AgentRequestResult.Fail("Invalid read-receipt payload", AgentRequestStatus.BadRequest);

        // The reply is Ok with the number of messages updated, which may be 0.
        var count = await _communicator.ApplyReadReceiptAsync(receipt, ct);
        return AgentRequestResult.Ok(JsonSerializer.Serialize(new { updated = count }, ResponseJson));
    }

    /// <summary>
    /// Decodes a typed room A2A payload, runs the handler, and acks success. Missing room support and
    /// malformed payloads are answered with <see cref="AgentRequestStatus.BadRequest"/>.
    /// </summary>
    private async Task<AgentRequestResult> HandleRoomAsync<T>(IncomingRequest request, Func<T, Task> handle) where T : class
    {
        // The room-support check runs before decoding, so an instance without rooms rejects even
        // well-formed room payloads.
        if (_rooms == null)
            return AgentRequestResult.Fail("Room A2A not available on this instance", AgentRequestStatus.BadRequest);

        // T is constrained to class, so a failed decode yields null here rather than a default
        // struct.
        var dto = Deserialize<T>(request.PayloadJson);
        if (dto == null)
            return AgentRequestResult.Fail($"Invalid {request.Type} payload", AgentRequestStatus.BadRequest);

        // Exceptions from the room handler are not caught here and propagate out of
        // HandleRequestAsync.
        await handle(dto);
        // The acknowledgement only reports that the handler finished; it carries no data from the
        // room service.
        return AgentRequestResult.Ok(JsonSerializer.Serialize(new { accepted = true }, ResponseJson));
    }

    /// <summary>
    /// Turns null, empty or whitespace input into default without calling the serializer. A JSON
    /// literal null also comes back as null, so callers treat it the same as a malformed payload.
    /// </summary>
    private static T? Deserialize<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;

        try
        {
            return JsonSerializer.Deserialize<T>(json, PayloadJson);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Payload reading and response writing both use the same ContractJson.Options instance, so
    /// request and response JSON share one naming and converter setup.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = ContractJson.Options;
    private static readonly JsonSerializerOptions ResponseJson = ContractJson.Options;
}
