namespace PelmeTro.Communication.Core;

/// <summary>Outcome of the agent-side receive handler.</summary>
public enum ReceiveStatus
{
    /// <summary>
    /// Stored is the success value; the remaining values are reasons to reject.
    /// </summary>
    Stored,
    ReceiverNotFound,
    Blocked,
    InvalidSignature
}
