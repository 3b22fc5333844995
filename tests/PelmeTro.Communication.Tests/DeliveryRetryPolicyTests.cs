/*
 * Pins down DeliveryRetryPolicy's behaviour: which delay applies at a given failure count, when a
 * message stays Pending or ends Failed, and which option values the constructor rejects.
 */
using PelmeTro.Communication.Core;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Tests;

public class DeliveryRetryPolicyTests
{
    [Fact]
    public void DefaultPhasesStepUpAndEndFailedAfterMaxAttempts()
    {
        // With default options, counts 0 to 5 wait 30 seconds, 6 waits 2 hours and 15 waits 24
        // hours. After 14 failures the message stays Pending with its next retry at now plus 24
        // hours; at 15 it is Failed with no next retry.
        var policy = new DeliveryRetryPolicy(new DeliveryRetryOptions());
        var now = DateTime.UtcNow;

        Assert.Equal(TimeSpan.FromSeconds(30), policy.GetRetryDelay(0));
        Assert.Equal(TimeSpan.FromSeconds(30), policy.GetRetryDelay(5));
        Assert.Equal(TimeSpan.FromHours(2), policy.GetRetryDelay(6));
        Assert.Equal(TimeSpan.FromHours(24), policy.GetRetryDelay(15));
        Assert.Equal(DeliveryStatus.Pending, policy.ComputeStatusAfterFailure(14));
        Assert.Equal(now + TimeSpan.FromHours(24), policy.ComputeNextRetryAt(14, now));
        Assert.Equal(DeliveryStatus.Failed, policy.ComputeStatusAfterFailure(15));
        Assert.Null(policy.ComputeNextRetryAt(15, now));
    }

    [Fact]
    public void ConfiguredPhasesReplaceTheDefaultsAndTheLastOneRepeats()
    {
        // Phases is filled by a collection initializer, which adds to the list the options object
        // already holds. Count 3 lies past both phases yet still gets the last phase's minute.
        var policy = new DeliveryRetryPolicy(new DeliveryRetryOptions
        {
            MaxAttempts = 4,
            Phases = { new() { Attempts = 1, Delay = TimeSpan.FromSeconds(1) }, new() { Attempts = 1, Delay = TimeSpan.FromMinutes(1) } },
        });

        Assert.Equal(TimeSpan.FromSeconds(1), policy.GetRetryDelay(1));
        Assert.Equal(TimeSpan.FromMinutes(1), policy.GetRetryDelay(3));
        Assert.Equal(DeliveryStatus.Failed, policy.ComputeStatusAfterFailure(4));
    }

    /// <summary>
    /// Each row breaks one rule: zero MaxAttempts, a phase of zero attempts, or a negative delay.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 1)]
    [InlineData(3, 0, 1)]
    [InlineData(3, 1, -1)]
    public void InvalidOptionsAreRejected(int maxAttempts, int phaseAttempts, int delaySeconds)
    {
        var options = new DeliveryRetryOptions
        {
            MaxAttempts = maxAttempts,
            Phases = { new() { Attempts = phaseAttempts, Delay = TimeSpan.FromSeconds(delaySeconds) } },
        };

        Assert.Throws<ArgumentException>(() => new DeliveryRetryPolicy(options));
    }
}
