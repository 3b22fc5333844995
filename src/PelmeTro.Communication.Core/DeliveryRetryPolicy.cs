using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Политика доставки, строго ограниченная по числу попыток.
/// После исчерпания попыток — статус Failed, без бесконечного резервирования
/// отдельных сообщений.
///
/// Число попыток и интервалы задаются настройкой (<see cref="DeliveryRetryOptions"/>);
/// если фазы не заданы, берутся встроенные умолчания:
/// попытки 1-5 — 30 сек, 6-10 — 2 часа, 11-15 — 24 часа.
/// </summary>
public sealed class DeliveryRetryPolicy
{
    /// <summary>Встроенные умолчания фаз: 5×30 сек, 5×2 ч, 5×24 ч (15 попыток итого).</summary>
    private static readonly DeliveryRetryPhaseOptions[] BuiltInDefaultPhases =
    [
        new() { Attempts = 5, Delay = TimeSpan.FromSeconds(30) },
        new() { Attempts = 5, Delay = TimeSpan.FromHours(2) },
        new() { Attempts = 5, Delay = TimeSpan.FromHours(24) },
    ];

    /// <summary>Фазы, уже нормализованные: (кумулятивная верхняя граница попыток, интервал).</summary>
    private readonly (int UpTo, TimeSpan Delay)[] _phases;

    /// <summary>Максимальное суммарное число попыток доставки.</summary>
    public int MaxAttempts { get; }

    /// <summary>
    /// Everything is validated before any field is set, so a bad option set throws and no
    /// half-built policy exists.
    /// </summary>
    public DeliveryRetryPolicy(DeliveryRetryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.MaxAttempts <= 0)
            throw new ArgumentException(
                "MaxAttempts должен быть больше 0.", nameof(options));

        // Configured phases are used only when the list is non-empty; null or empty falls back to
        // the defaults, so _phases always has at least one entry.
        IEnumerable<DeliveryRetryPhaseOptions> sourcePhases = options.Phases is { Count: > 0 }
            ? options.Phases
            : BuiltInDefaultPhases;

        // 8 is only a starting capacity for sources that do not expose a count.
        var phases = new List<(int UpTo, TimeSpan Delay)>(
            sourcePhases is ICollection<DeliveryRetryPhaseOptions> collection ? collection.Count : 8);
        var cumulative = 0;
        foreach (var phase in sourcePhases)
        {
            if (phase.Attempts <= 0)
                throw new ArgumentException(
                    "Число попыток фазы должно быть больше 0.", nameof(options));
            if (phase.Delay < TimeSpan.Zero)
                throw new ArgumentException(
                    "Интервал фазы не может быть отрицательным.", nameof(options));

            // UpTo is the running total; with the defaults this gives (5, 30 s), (10, 2 h), (15,
            // 24 h).
            cumulative += phase.Attempts;
            phases.Add((cumulative, phase.Delay));
        }

        // MaxAttempts comes from the options, not from the phase total: past the last bound the
        // last delay repeats, and bounds above MaxAttempts are never reached.
        MaxAttempts = options.MaxAttempts;
        _phases = phases.ToArray();
    }

    /// <summary>Интервал перед повторением после попытки retryCount (1-я попытка — count=0).</summary>
    public TimeSpan GetRetryDelay(int retryCount)
    {
        // Zero or negative counts get the first phase's delay.
        if (retryCount <= 0) return _phases[0].Delay;

        foreach (var phase in _phases)
        {
            if (retryCount <= phase.UpTo)
                return phase.Delay;
        }

        // Beyond the last bound, e.g. count 20 with the defaults, the last delay (24 h) is used.
        return _phases[^1].Delay;
    }

    /// <summary>
    /// Статус сообщения после неудачной попытки доставки: Pending, пока лимит не исчерпан, иначе Failed.
    /// Вызывающий код уже инкрементировал RetryCount до вычисления статуса.
    /// </summary>
    public DeliveryStatus ComputeStatusAfterFailure(int retryCount)
        => retryCount < MaxAttempts ? DeliveryStatus.Pending : DeliveryStatus.Failed;

    /// <summary>Следующая попытка, если лимит позволяет продолжать, иначе null.</summary>
    public DateTime? ComputeNextRetryAt(int retryCount, DateTime now)
        => retryCount < MaxAttempts ? now + GetRetryDelay(retryCount) : null;
}
