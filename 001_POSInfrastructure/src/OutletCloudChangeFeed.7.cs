namespace POS.Infrastructure;

public sealed partial class OutletCloudChangeFeed {
}
