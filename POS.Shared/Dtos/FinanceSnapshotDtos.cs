using System.Text.Json;
using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// A jobsheet mutation recorded for outlet sync: the command, and the jobsheet state captured
    /// before and after it in the same transaction.
    /// </summary>
    public class OutletJobsheetSnapshotDto
    {
        public Guid PublicToken { get; set; }
        public string Action { get; set; } = string.Empty;
        public string Actor { get; set; } = string.Empty;
        public Guid? CommandId { get; set; }
        public string? CommandHash { get; set; }
        public Guid? PreviousEstimateId { get; set; }
        public DateTime? EstimateOccurredAt { get; set; }
        public JsonElement Request { get; set; }
        public OutletJobsheetStateDto? Before { get; set; }
        public OutletJobsheetStateDto? After { get; set; }
    }

    /// <summary>
    /// An outlet's jobsheet numbering series before and after a change; Before is null for a new
    /// series.
    /// </summary>
    public sealed record OutletJobsheetSeriesSnapshotDto(JobsheetSeriesSettings? Before, JobsheetSeriesSettings After);

    /// <summary>
    /// A ledger account before and after a save; Before is null for a new account.
    /// </summary>
    public sealed record OutletAccountSnapshotDto(FinancialAccount? Before, FinancialAccount After);

    /// <summary>
    /// An edit or soft delete of a report-only expense, with the ledger postings of the expense
    /// attached by the outlet recorder.
    /// </summary>
    public class OutletLegacyExpenseSnapshotDto
    {
        public OperatingExpense Before { get; set; } = new();
        public OperatingExpense After { get; set; } = new();
        public List<OutletFinancialPosting> Postings { get; set; } = new();
    }
}
