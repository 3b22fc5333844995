namespace PelmeTro.Communication.Core;

/// <summary>
/// Tunable outbox retry policy, bound from appsettings section "DeliveryRetry".
/// </summary>
public sealed class DeliveryRetryOptions
{
    public const string SectionName = "DeliveryRetry";

    /// <summary>Total re-delivery attempts before a message is marked Failed.</summary>
    public int MaxAttempts { get; set; } = 15;

    /// <summary>Ordered retry phases: e.g. 12 × 12 s + 3 × 5 min.</summary>
    public List<DeliveryRetryPhaseOptions> Phases { get; set; } = new();
}

/// <summary>
/// One phase makes Attempts re-deliveries spaced Delay apart. For example, 12 × 12 s spans 144 s in
/// total.
/// </summary>
public sealed class DeliveryRetryPhaseOptions
{
    public int Attempts { get; set; }

    public TimeSpan Delay { get; set; }
}
