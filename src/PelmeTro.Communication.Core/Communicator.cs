using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Main communicator implementation for agent-to-agent message exchange.
/// </summary>
/// <param name="agentRepository">Local agent repository (for sender authentication and A2A resolution).</param>
/// <param name="proxyRepository">Proxy repository (for authorization checks).</param>
/// <param name="messageRepository">Message repository (for persistence).</param>
/// <param name="cryptoService">Crypto service (for message signing / verification).</param>
/// <param name="a2a">Outbound A2A transport — delivers messages to remote Core containers.</param>
/// <param name="logger">Logger.</param>
/// <param name="assumeRecipientsReachable">
/// Controlled by communication contract options: when <see langword="false"/>
/// a target address that cannot be resolved to a local profile marks the
/// message as not deliverable instead of pretending it was sent. QA / co-host
/// deployments can explicitly opt back into success-by-default.
/// </param>
/// <param name="roomService">Room service the room calls are handed to; without it they answer empty / null.</param>
public class Communicator : ICommunicator
{
    private readonly IAgentRepository _agentRepository;
    private readonly IProxyRepository _proxyRepository;
    private readonly IMessageRepository _messageRepository;
    private readonly ICryptoService _cryptoService;
    private readonly IA2AMessageSender _a2a;
    private readonly ILogger<Communicator> _logger;
    private readonly bool _assumeRecipientsReachable;
    private readonly IRoomService? _roomService;

    public Communicator(
        IAgentRepository agentRepository,
        IProxyRepository proxyRepository,
        IMessageRepository messageRepository,
        ICryptoService cryptoService,
        IA2AMessageSender a2a,
        ILogger<Communicator> logger,
        bool assumeRecipientsReachable = false,
        IRoomService? roomService = null)
    {
        _agentRepository = agentRepository;
        _proxyRepository = proxyRepository;
        _messageRepository = messageRepository;
        _cryptoService = cryptoService;
        _a2a = a2a;
        _logger = logger;
        _assumeRecipientsReachable = assumeRecipientsReachable;
        _roomService = roomService;
    }

    /// <summary>
    /// Send a message from local agent to remote agent (A2A).
    /// The target address may be either a remote agent URL (delivered over
    /// HTTP to the remote Core) or a local invoke URL (handled locally).
    /// </summary>
    public async Task<MessageResponseDto?> SendAsync(
        Guid senderAgentId,
        SendMessageRequestDto request,
        CancellationToken ct = default)
    {
        // A null result covers both an unknown sender id and, below, a missing proxy, so the
        // caller cannot tell them apart.
        var senderAgent = await _agentRepository.GetByIdAsync(senderAgentId, ct);
        if (senderAgent is null)
        {
            return null;
        }

        // Sending requires a proxy row for exactly the URL in the request; the URL is not
        // normalised first.
        var proxy = await _proxyRepository.GetByAgentAndTargetAsync(senderAgent.Id, request.ToAgentUrl, ct);
        if (proxy is null)
        {
            return null;
        }

        var targetUrl = request.ToAgentUrl;
        // The display name falls back to the target URL when the cached card or its name is
        // missing. A blank name is caught below.
        var partnerDisplayName = proxy.CybercardCache?.PrincipalName ?? targetUrl;
        // Every send starts a fresh ConversationId. Read receipts later match on this id, because
        // each Core assigns its own message Id.
        var conversationId = Guid.NewGuid();
        var sentAt = DateTime.UtcNow;

        var outgoingMessage = new MailboxMessage
        {
            Id = Guid.NewGuid(),
            AgentId = senderAgent.Id,
            ProxyId = proxy.Id,
            PartnerAgentUrl = targetUrl,
            PartnerAgentName = string.IsNullOrWhiteSpace(partnerDisplayName) ? targetUrl : partnerDisplayName,
            Direction = MessageDirection.Outgoing,
            Content = request.Content,
            Type = request.Type,
            PayloadJson = request.PayloadJson,
            SentAt = sentAt,
            ConversationId = conversationId,
            IsRead = false,
            ReadAt = null,
            Signature = request.Signature,
            FileId = request.FileId,
            FileName = request.FileName,
            FileType = request.FileType,
            IsImage = request.IsImage,
            FileSize = request.FileSize,
        };

        // Sign the message with sender's private key (if agent is hosted locally)
        if (!string.IsNullOrWhiteSpace(senderAgent.PrivateKeyEncrypted) &&
            senderAgent.PrivateKeyEncrypted != "ENCRYPTED")
        {
            try
            {
                // Only CryptographicException is caught, and the message then goes out without a
                // signature. Any other exception ends SendAsync before anything is stored.
                _cryptoService.SignMessage(outgoingMessage, senderAgent.PrivateKeyEncrypted);
            }
            catch (CryptographicException ex)
            {
                _logger.LogWarning(ex, "Failed to sign message {ConversationId} — using unsigned", conversationId);
            }
        }

        // Deliverability decision: a local invoke URL always resolves locally,
        // a remote address resolves when the recipient has an online profile on
        // this Core or when explicit co-host reachability is enabled. Everything
        // else is queued on the sender's outbox instead of being faked as
        // delivered.
        var recipientProfile = await _agentRepository.GetByUrlAsync(targetUrl, ct);
        // Any one of the three conditions is enough. With the option off, an unknown remote URL or
        // an offline profile leads to Pending.
        var isOnline = _assumeRecipientsReachable
                       || A2AAddressing.IsInvokeUrl(targetUrl)
                       || recipientProfile?.IsOnline == true;

        outgoingMessage.DeliveryStatus = isOnline ? DeliveryStatus.Delivered : DeliveryStatus.Pending;
        if (!isOnline)
        {
            // The first retry is seeded 30 s out. For example, a message queued at 10:00:00
            // becomes due at 10:00:30, and the configured phases take over after that.
            outgoingMessage.NextRetryAt = DateTime.UtcNow.Add(InitialRetryDelay);
            outgoingMessage.WasDelayed = true;
        }

        // The row is stored before the network call, so an outbox entry exists even if delivery
        // never happens. At this point it carries the status chosen above.
        await _messageRepository.AddAsync(outgoingMessage, ct);

        // Attempt actual cross-container HTTP delivery immediately
        if (isOnline)
        {
            // This is set only on the immediate-send path and is persisted by the UpdateAsync
            // below.
            outgoingMessage.LastDeliveryAttempt = DateTime.UtcNow;

            var envelope = new AgentMessageDto
            {
                FromAgentUrl = senderAgent.AgentUrl,
                FromAgentName = senderAgent.Name,
                FromPublicKey = senderAgent.PublicKey,
                ToAgentUrl = targetUrl,
                ConversationId = conversationId,
                Type = request.Type,
                Content = request.Content,
                PayloadJson = request.PayloadJson,
                SentAt = sentAt,
                Signature = outgoingMessage.Signature,
                FileId = request.FileId,
                FileName = request.FileName,
                FileType = request.FileType,
                IsImage = request.IsImage,
                FileSize = request.FileSize,
            };

            // A false return is handled as a transient failure and leads to a retry. An exception
            // propagates after the row is already stored.
            if (await _a2a.SendMessageAsync(targetUrl, envelope, ct))
            {
                outgoingMessage.DeliveryStatus = DeliveryStatus.Delivered;
            }
            else
            {
                _logger.LogWarning(
                    "A2A message delivery failed for {Url} — scheduling retry", targetUrl);
                // This is the same queued state an unresolvable target gets up front, so the retry
                // scheduler handles both cases alike.
                outgoingMessage.DeliveryStatus = DeliveryStatus.Pending;
                outgoingMessage.NextRetryAt = DateTime.UtcNow.Add(InitialRetryDelay);
                outgoingMessage.WasDelayed = true;
            }

            await _messageRepository.UpdateAsync(outgoingMessage, ct);
        }

        _logger.LogInformation(
            "Message {ConversationId} sent from {FromUrl} to {ToUrl} (status {Status})",
            conversationId, senderAgent.AgentUrl, request.ToAgentUrl, outgoingMessage.DeliveryStatus);

        var dto = ToDto(outgoingMessage);
        // PendingDelivery is true both for messages queued from the start and for immediate sends
        // that failed.
        dto.PendingDelivery = outgoingMessage.DeliveryStatus == DeliveryStatus.Pending;
        return dto;
    }

    /// <summary>
    /// Receive an incoming message from another container (A2A).
    /// </summary>
    public async Task<ReceiveResult> ReceiveAsync(
        AgentMessageDto message,
        CancellationToken ct = default)
    {
        // The receiver must be an agent hosted on this Core; anything else is rejected before any
        // proxy is created.
        var receiver = await _agentRepository.GetByUrlAsync(message.ToAgentUrl, ct);
        if (receiver is null)
        {
            _logger.LogWarning("Receiver agent not found: {Url}", message.ToAgentUrl);
            return new ReceiveResult(ReceiveStatus.ReceiverNotFound);
        }

        var proxy = await _proxyRepository.GetByAgentAndTargetAsync(receiver.Id, message.FromAgentUrl, ct);
        if (proxy is null)
        {
            _logger.LogInformation(
                "Auto-creating proxy for unknown sender {From} -> {To}",
                message.FromAgentUrl, message.ToAgentUrl);

            // An unknown sender gets an Untrusted proxy whose cached card is built from the
            // envelope's own name and public key. Later messages from that URL are verified
            // against this stored key.
            proxy = new ProxyAgent
            {
                Id = Guid.NewGuid(),
                AgentId = receiver.Id,
                AgentUrl = message.FromAgentUrl,
                Status = ProxyStatus.Untrusted,
                CybercardCache = new Cybercard
                {
                    AgentUrl = message.FromAgentUrl,
                    PrincipalName = message.FromAgentName,
                    PublicKey = message.FromPublicKey,
                },
                CreatedAt = DateTime.UtcNow,
            };

            await _proxyRepository.AddAsync(proxy, ct);
        }

        // Only Trusted and Untrusted relationships accept messages. Every other status returns
        // Blocked with the lowercased status name in the reason.
        if (proxy.Status != ProxyStatus.Trusted && proxy.Status != ProxyStatus.Untrusted)
        {
            return new ReceiveResult(
                ReceiveStatus.Blocked,
                null,
                $"Relationship with '{message.FromAgentUrl}' is {proxy.Status.ToString().ToLower()}");
        }

        // Verify signature against the contact's stored key: an unsigned message is refused too
        var tempMsg = new MailboxMessage
        {
            ConversationId = message.ConversationId,
            PartnerAgentUrl = message.ToAgentUrl,
            Direction = MessageDirection.Outgoing,
            Content = message.Content,
            SentAt = message.SentAt,
            Type = message.Type,
            Signature = message.Signature,
        };

        // A proxy without a cached key is verified against an empty string.
        if (!_cryptoService.VerifyMessage(tempMsg, proxy.CybercardCache?.PublicKey ?? string.Empty))
        {
            _logger.LogWarning("Invalid message signature from {From}", message.FromAgentUrl);
            return new ReceiveResult(ReceiveStatus.InvalidSignature);
        }

        _logger.LogInformation("Message signature verified from {From}", message.FromAgentUrl);

        // The stored copy keeps the sender's ConversationId, not a new one, so read receipts sent
        // back can be matched on the other Core.
        var incomingMessage = new MailboxMessage
        {
            Id = Guid.NewGuid(),
            AgentId = receiver.Id,
            ProxyId = proxy.Id,
            PartnerAgentUrl = message.FromAgentUrl,
            PartnerAgentName = message.FromAgentName,
            Direction = MessageDirection.Incoming,
            Content = message.Content,
            Type = message.Type,
            PayloadJson = message.PayloadJson,
            SentAt = message.SentAt,
            ConversationId = message.ConversationId,
            IsRead = false,
            Signature = message.Signature,
            FileId = message.FileId,
            FileName = message.FileName,
            FileType = message.FileType,
            IsImage = message.IsImage,
            FileSize = message.FileSize,
        };

        await _messageRepository.AddAsync(incomingMessage, ct);

        _logger.LogInformation(
            "A2A: Received message {ConversationId} from {From} for {To}",
            message.ConversationId, message.FromAgentUrl, message.ToAgentUrl);

        return new ReceiveResult(ReceiveStatus.Stored, incomingMessage.Id);
    }

    /// <summary>
    /// Apply an incoming A2A read receipt: the remote side has read messages
    /// this Core sent. Messages are matched by stable
    /// <see cref="MailboxMessage.ConversationId"/> (the delivery id is
    /// per-Core); each one is marked read in the local outgoing copy only, so
    /// per-Core read state stays independent.
    /// </summary>
    public async Task<int> ApplyReadReceiptAsync(
        ReadReceiptDto receipt,
        CancellationToken ct = default)
    {
        // Resolve the local sender by URL: the receipt is addressed to it.
        var localAgent = await _agentRepository.GetByUrlAsync(receipt.ToAgentUrl, ct);
        if (localAgent is null)
        {
            _logger.LogWarning("Read receipt: receiver not found locally: {Url}", receipt.ToAgentUrl);
            return 0;
        }

        // Only the first 100000 messages of the agent are scanned. Outgoing messages beyond that
        // page are never marked by a receipt.
        var messages = await _messageRepository.GetByAgentIdAsync(localAgent.Id, 0, 100000, ct);
        var marked = 0;

        foreach (var conversationId in receipt.ConversationIds)
        {
            // The filter is restricted to unread outgoing copies, so incoming messages that share
            // the id stay untouched and already-read ones are not counted again.
            var matching = messages.Where(m =>
                m.ConversationId == conversationId &&
                m.Direction == MessageDirection.Outgoing &&
                !m.IsRead);

            foreach (var message in matching)
            {
                await _messageRepository.MarkAsReadAsync(message.Id, ct);
                marked++;
            }
        }

        _logger.LogInformation(
            "A2A: Read receipt from {From} — {Count} messages marked read",
            receipt.FromAgentUrl, marked);

        return marked;
    }

    /// <summary>
    /// Mark messages as read and send read receipts to the senders.
    /// </summary>
    public async Task<int> MarkReadAsync(
        Guid agentId,
        IReadOnlyList<Guid> messageIds,
        string? senderAgentUrl,
        CancellationToken ct = default)
    {
        // A missing agent does not stop the marking; it only suppresses the read receipt below.
        var agent = await _agentRepository.GetByIdAsync(agentId, ct);

        // Track conversation IDs for read receipts
        var conversationIds = new HashSet<Guid>();

        foreach (var msgId in messageIds)
        {
            try
            {
                // The message is marked first and only then read back for its ConversationId. An
                // id that cannot be loaded is marked but adds nothing to the receipt.
                await _messageRepository.MarkAsReadAsync(msgId, ct);

                // Track the conversation for the read receipt
                var msg = await _messageRepository.GetByIdAsync(msgId, ct);
                if (msg is not null)
                {
                    conversationIds.Add(msg.ConversationId);
                }
            }
            catch
            {
                // Best-effort marking
            }
        }

        // Send read receipts if sender URL is known
        if (conversationIds.Count > 0 && !string.IsNullOrWhiteSpace(senderAgentUrl) && agent is not null)
        {
            try
            {
                var receipt = new ReadReceiptDto
                {
                    FromAgentUrl = agent.AgentUrl,
                    ToAgentUrl = senderAgentUrl,
                    ConversationIds = conversationIds.ToList(),
                };

                await _a2a.SendReadReceiptAsync(senderAgentUrl, receipt, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to send read receipt to {Url}", senderAgentUrl);
            }
        }

        // The return value is the number of ids passed in, whether or not each one was actually
        // marked.
        return messageIds.Count;
    }

    public async Task<IReadOnlyList<MessageResponseDto>> GetMessagesAsync(
        Guid agentId,
        int skip,
        int take,
        CancellationToken ct = default)
    {
        var messages = await _messageRepository.GetByAgentIdAsync(agentId, skip, take, ct);
        return messages.Select(ToDto).ToList();
    }

    public async Task<IReadOnlyList<MessageResponseDto>> GetUnreadAsync(
        Guid agentId,
        CancellationToken ct = default)
    {
        var messages = await _messageRepository.GetUnreadByAgentIdAsync(agentId, ct);
        return messages.Select(ToDto).ToList();
    }

    public async Task<int> GetUnreadCountAsync(
        Guid agentId,
        CancellationToken ct = default)
    {
        return await _messageRepository.CountUnreadAsync(agentId, ct);
    }

    public async Task<IReadOnlyList<MessageResponseDto>> GetMessagesWithProxyAsync(
        Guid agentId,
        Guid proxyId,
        CancellationToken ct = default)
    {
        var messages = await _messageRepository.GetByProxyIdAsync(agentId, proxyId, ct);
        return messages.Select(ToDto).ToList();
    }

    public async Task<IReadOnlyList<DialogueDto>> GetDialoguesAsync(
        Guid agentId,
        CancellationToken ct = default)
    {
        // Dialogues exist only with an accepted contact. Pending, blocked
        // and deactivated contact rows stay in the repository and
        // must not expand into partner conversations.
        var proxies = await _proxyRepository.GetByAgentIdAsync(agentId, 0, 1000, ct);
        var activeProxies = proxies
            .Where(p => p.Status is ProxyStatus.Trusted or ProxyStatus.Untrusted)
            .ToList();

        // DB-level pagination on cap-page size, not a full table dump
        var messages = await _messageRepository.GetByAgentIdAsync(agentId, 0, 100000, ct);

        var dialogues = new List<DialogueDto>();

        foreach (var proxy in activeProxies)
        {
            var proxyMessages = messages.Where(m => m.ProxyId == proxy.Id).ToList();
            // The last message is chosen by SentAt. A proxy with no messages yields a null preview
            // and a null time.
            var last = proxyMessages.OrderByDescending(m => m.SentAt).FirstOrDefault();

            // Presence comes from a local agent profile only; a partner hosted on another Core
            // reads as offline.
            var partner = await _agentRepository.GetByUrlAsync(proxy.AgentUrl, ct);

            var displayName = proxy.CybercardCache?.PrincipalName;

            var cybercard = proxy.CybercardCache;
            var avatarThumb = cybercard?.GetProperty<string>("avatarThumb");
            // The thumbnail falls back to the full avatar when it is missing or blank.
            if (string.IsNullOrWhiteSpace(avatarThumb)) avatarThumb = cybercard?.GetProperty<string>("avatarFull");

            dialogues.Add(new DialogueDto
            {
                ProxyId = proxy.Id,
                PartnerAgentUrl = proxy.AgentUrl,
                PartnerName = string.IsNullOrWhiteSpace(displayName) ? proxy.AgentUrl : displayName,
                AvatarThumb = avatarThumb,
                Status = proxy.Status,
                LastMessageAt = last?.SentAt,
                LastMessagePreview = last?.Content,
                UnreadCount = proxyMessages.Count(m => m.Direction == MessageDirection.Incoming && !m.IsRead),
                IsOnline = partner?.IsOnline ?? false,
                LastSeen = partner?.LastSeen,
                IsPrincipalOnline = partner?.IsPrincipalOnline ?? false,
                PrincipalLastSeen = partner?.PrincipalLastSeen,
            });
        }

        // Dialogues without any message sort as DateTime.MinValue, which puts them at the end.
        return dialogues
            .OrderByDescending(d => d.LastMessageAt ?? DateTime.MinValue)
            .ToList();
    }

    public async Task<IReadOnlyList<MessageResponseDto>> GetRecentDeliveryEventsAsync(
        Guid agentId,
        DateTime since,
        CancellationToken ct = default)
    {
        var messages = await _messageRepository.GetRecentDeliveredOrFailedAsync(agentId, since, ct);
        return messages.Select(ToDto).ToList();
    }

    public async Task<MessageResponseDto?> RetryDeliveryAsync(Guid agentId, Guid messageId, CancellationToken ct = default)
    {
        var message = await _messageRepository.GetByIdAsync(messageId, ct);
        // A message owned by another agent is reported as not found, the same as a missing id.
        if (message is null || message.AgentId != agentId) return null;
        // Only Failed messages are re-queued; any other status is returned unchanged without a
        // write.
        if (message.DeliveryStatus != DeliveryStatus.Failed) return ToDto(message);

        message.DeliveryStatus = DeliveryStatus.Pending;
        // RetryCount restarts at 0 so the full attempt budget applies again, and NextRetryAt set
        // to now makes the message due immediately.
        message.RetryCount = 0;
        message.NextRetryAt = DateTime.UtcNow;

        await _messageRepository.UpdateAsync(message, ct);

        _logger.LogInformation("Delivery retry requested for message {MessageId}", messageId);
        return ToDto(message);
    }

    // ─── Rooms ────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<RoomDto>> GetRoomsAsync(
        Guid agentId,
        CancellationToken ct = default)
    {
        // Without a room service the result is an empty list, never null.
        return _roomService is null ? new List<RoomDto>() : await _roomService.GetRoomsAsync(agentId, ct);
    }

    public async Task<RoomDto?> CreateRoomAsync(
        Guid agentId,
        CreateRoomRequestDto request,
        CancellationToken ct = default)
    {
        // Without a room service the result is null, the same as a failed create.
        return _roomService is null ? null : await _roomService.CreateRoomAsync(agentId, request, ct);
    }

    // ─── Private Helpers ──────────────────────────────────────────────────

    private static MessageResponseDto ToDto(MailboxMessage m) => new()
    {
        Id = m.Id,
        ProxyId = m.ProxyId,
        PartnerAgentUrl = m.PartnerAgentUrl,
        PartnerAgentName = m.PartnerAgentName,
        Direction = m.Direction,
        Type = m.Type,
        Content = m.Content,
        PayloadJson = m.PayloadJson,
        SentAt = m.SentAt,
        IsRead = m.IsRead,
        ReadAt = m.ReadAt,
        ConversationId = m.ConversationId,
        Signature = m.Signature,
        DeliveryStatus = m.DeliveryStatus,
        WasDelayed = m.WasDelayed,
        FileId = m.FileId,
        FileName = m.FileName,
        FileType = m.FileType,
        IsImage = m.IsImage,
        FileSize = m.FileSize,
    };

    /// <summary>
    /// Backoff before the first re-delivery attempt of a message this Core
    /// could not put on the wire itself. The outbox retry phases are the
    /// authoritative schedule (see appsettings "DeliveryRetry"); this seed
    /// lets the scheduler pick the first attempt without waiting a phase out.
    /// </summary>
    private static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(30);
}
