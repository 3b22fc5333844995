using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Core;

/// <summary>Результат приёмного входа.</summary>
/// <param name="Status">Итог приёмного входа.</param>
/// <param name="MessageId">Id принятого сообщения; иначе null.</param>
/// <param name="Detail">Человекочитаемая причина; иначе null.</param>
public readonly record struct ReceiveResult(ReceiveStatus Status, Guid? MessageId = null, string? Detail = null);
