namespace POS.Infrastructure;

/// <summary>
/// How a change that returns from its own upload is recognized.
/// </summary>
public enum OutletCloudChangeEchoSuppressionKind
{
    OriginatingHubOperationReceipt
}
