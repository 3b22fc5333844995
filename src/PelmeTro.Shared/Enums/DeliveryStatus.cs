namespace PelmeTro.Shared.Enums;

/// <summary>Delivery state of an outgoing message.</summary>
public enum DeliveryStatus
{
    Pending,
    Delivering,
    Delivered,
    Failed
}
