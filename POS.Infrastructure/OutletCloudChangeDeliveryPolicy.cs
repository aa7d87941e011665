namespace POS.Infrastructure;

/// <summary>
/// How a captured change travels to a Hub: as the row operation itself or as a bounded payload column.
/// </summary>
public enum OutletCloudChangeDeliveryPolicy
{
    InlineRowOperation,
    BoundedInlinePayload
}
