using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// One outlet's share of a shared expense correction: its amounts before and after, the ledger
    /// postings it must still hold, and the correction applied there just before this one.
    /// </summary>
    public class SharedExpenseCorrectionPart
    {
        public int OutletId { get; set; }
        public Guid? PreviousOperationId { get; set; }
        public decimal BeforeAmount { get; set; }
        public decimal BeforeTax { get; set; }
        public decimal AfterAmount { get; set; }
        public decimal AfterTax { get; set; }
        public List<OutletFinancialPosting> OriginalPostings { get; set; } = new();
    }

    /// <summary>
    /// A coordinated correction of an expense shared by several outlets. Every outlet part must
    /// acknowledge it before the expense itself changes.
    /// </summary>
    public class SharedExpenseCorrection
    {
        public Guid OperationId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string RequestedBy { get; set; } = string.Empty;
        public OperatingExpense Before { get; set; } = new();
        public OperatingExpense After { get; set; } = new();
        public List<SharedExpenseCorrectionPart> Parts { get; set; } = new();
    }

    /// <summary>
    /// A correction as applied by one outlet.
    /// </summary>
    public sealed record SharedExpenseApplication(SharedExpenseCorrection Correction, int OutletId);

    /// <summary>
    /// A correction with the outlets that acknowledged it so far.
    /// </summary>
    public sealed record SharedExpenseCorrectionView(SharedExpenseCorrection Correction, List<int> AcknowledgedOutlets, string Status, string LastError);
}
