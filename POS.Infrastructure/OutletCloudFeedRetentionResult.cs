/*
 * Holds the outcome of a retention pass; Advanced is true only when the floor sequence strictly
 * increased.
 */
namespace POS.Infrastructure;
public sealed record OutletCloudFeedRetentionResult(long PreviousFloorSequence, long CurrentFloorSequence, long HighWatermark, int JournalRowsDeleted, int ReceiptsDeleted, int BaselineIssuesDeleted, int HubsRequiredToBaseline) { public bool Advanced => CurrentFloorSequence > PreviousFloorSequence; }
