/*
 * Delivers stored messages that are waiting to be sent to partner agents, one batch at a time.
 * ProcessPendingAsync and ProcessForTargetAsync differ only in how the repository selects the
 * batch, and both hand it to DeliverBatchAsync, which calls DeliverOneAsync for each message. Each
 * message is loaded with its sending agent, marked Delivering and saved, sent through the A2A
 * sender, then saved again as Delivered or rescheduled through DeliveryRetryPolicy. Retry timing
 * lives entirely in the stored NextRetryAt value, so nothing waits in memory between attempts.
 */
using PelmeTro.Shared.Enums;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Communication.Models;
using Microsoft.Extensions.Logging;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Фоновая доставка отложенных (Pending) сообщений.
///
/// Повторные попытки планируются через NextRetryAt; ожидающие сообщения выбираются из
/// <see cref="IMessageRepository"/>
/// (<c>GetPendingForDeliveryAsync</c>/<c>GetPendingByTargetUrlAsync</c>), без долгоживущих Task.Delay.
/// После исчерпания попыток (<see cref="DeliveryRetryPolicy"/>) сообщение переходит в
/// <see cref="DeliveryStatus.Failed"/>.
/// </summary>
public class DeliveryWorker
{
    private readonly IMessageRepository _messageRepository;
    private readonly IAgentRepository _agentRepository;
    private readonly IA2AMessageSender _a2a;
    private readonly DeliveryRetryPolicy _retryPolicy;
    private readonly ILogger<DeliveryWorker> _logger;

    public DeliveryWorker(
        IMessageRepository messageRepository,
        IAgentRepository agentRepository,
        IA2AMessageSender a2a,
        DeliveryRetryPolicy retryPolicy,
        ILogger<DeliveryWorker> logger)
    {
        _messageRepository = messageRepository;
        _agentRepository = agentRepository;
        _a2a = a2a;
        _retryPolicy = retryPolicy;
        _logger = logger;
    }

    /// <summary>
    /// Доставляет ожидающие сообщения. Возвращает обработанные сообщения.
    /// </summary>
    public async Task<IReadOnlyList<MailboxMessage>> ProcessPendingAsync(
        int batchSize = 50,
        CancellationToken ct = default)
    {
        var pending = await _messageRepository.GetPendingForDeliveryAsync(batchSize, ct);
        return await DeliverBatchAsync(pending, ct);
    }

    /// <summary>
    /// Точечная обработка отложенных сообщений конкретного получателя (по TargetUrl).
    /// </summary>
    public async Task<IReadOnlyList<MailboxMessage>> ProcessForTargetAsync(
        string targetUrl,
        int batchSize = 50,
        CancellationToken ct = default)
    {
        var pending = await _messageRepository.GetPendingByTargetUrlAsync(targetUrl, batchSize, ct);
        return await DeliverBatchAsync(pending, ct);
    }

    /// <summary>
    /// Failures are isolated per message: a thrown exception is logged, that message is left out of
    /// the returned list, and the rest of the batch still runs.
    /// </summary>
    private async Task<IReadOnlyList<MailboxMessage>> DeliverBatchAsync(
        IReadOnlyList<MailboxMessage> pending,
        CancellationToken ct)
    {
        var changed = new List<MailboxMessage>();

        foreach (var message in pending)
        {
            try
            {
                await DeliverOneAsync(message, ct);
                // Messages whose send returned false are included here too, because they were
                // rescheduled or failed and saved; only messages whose processing threw are
                // missing from the result.
                changed.Add(message);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the whole batch stops instead of being logged as a
                // per-message failure.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process pending message {MessageId}", message.Id);
            }
        }

        return changed;
    }

    private async Task DeliverOneAsync(MailboxMessage message, CancellationToken ct)
    {
        var sender = await _agentRepository.GetByIdAsync(message.AgentId, ct);
        // A missing sender agent ends the message at once as Failed, with no retry scheduled and
        // RetryCount unchanged, because the outgoing DTO needs the sender's URL, name and public
        // key.
        if (sender is null)
        {
            message.DeliveryStatus = DeliveryStatus.Failed;
            message.NextRetryAt = null;
            message.LastDeliveryAttempt = DateTime.UtcNow;
            message.WasDelayed = true;
            await _messageRepository.UpdateAsync(message, ct);
            return;
        }

        // Saving Delivering before the network call records the attempt time before the send
        // starts; if SendMessageAsync throws, the exception propagates without a second update, so
        // the stored status stays Delivering.
        message.DeliveryStatus = DeliveryStatus.Delivering;
        message.LastDeliveryAttempt = DateTime.UtcNow;
        await _messageRepository.UpdateAsync(message, ct);

        var dto = new AgentMessageDto
        {
            FromAgentUrl = sender.AgentUrl,
            FromAgentName = sender.Name,
            FromPublicKey = sender.PublicKey,
            ToAgentUrl = message.PartnerAgentUrl,
            ConversationId = message.ConversationId,
            Type = message.Type,
            Content = message.Content,
            PayloadJson = message.PayloadJson,
            SentAt = message.SentAt,
            Signature = message.Signature,
            FileId = message.FileId,
            FileName = message.FileName,
            FileType = message.FileType,
            IsImage = message.IsImage,
            FileSize = message.FileSize
        };

        var success = await _a2a.SendMessageAsync(message.PartnerAgentUrl, dto, ct);

        if (success)
        {
            message.DeliveryStatus = DeliveryStatus.Delivered;
            message.NextRetryAt = null;
            _logger.LogInformation(
                "Delayed message {MessageId} delivered to {Url}",
                message.Id,
                message.PartnerAgentUrl);
        }
        else
        {
            // RetryCount is incremented first because the policy compares the new count with
            // MaxAttempts. Example with the built-in phases and MaxAttempts 15: a count going from
            // 5 to 6 gives Pending with NextRetryAt two hours from now, while going from 14 to 15
            // gives Failed and NextRetryAt null.
            message.RetryCount++;
            message.WasDelayed = true;
            message.DeliveryStatus = _retryPolicy.ComputeStatusAfterFailure(message.RetryCount);
            message.NextRetryAt = _retryPolicy.ComputeNextRetryAt(message.RetryCount, DateTime.UtcNow);
            _logger.LogWarning(
                "Delayed message {MessageId} delivery failed (retry {Retry})",
                message.Id,
                message.RetryCount);
        }

        // This single final save persists either outcome of the send.
        await _messageRepository.UpdateAsync(message, ct);
    }
}
