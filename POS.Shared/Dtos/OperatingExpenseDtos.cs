/*
 * Defines the transfer shapes for operating expenses: a read row, a list filter, a list result and
 * an upsert request. The list result pairs one page of rows with a summary over the whole filtered
 * set, and also returns a count of pending shared corrections. Read and upsert shapes each carry
 * both a single OutletId and an OutletIds list. The summary gives amount, tax, total and count for
 * all rows together and again per category.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// IsShared marks an expense spread over several outlets (or a shared correction row, whose
    /// Id is zero or below).
    /// </summary>
    public class OperatingExpenseDto
    {
        public int Id { get; set; }
        public bool IsShared { get; set; }
        /// <summary>
        /// Nullable long, so a row can have no linked financial operation.
        /// </summary>
        public long? FinancialOperationId { get; set; }
        public int? OutletId { get; set; }
        public List<int> OutletIds { get; set; } = new();
        public string OutletName { get; set; } = string.Empty;
        public DateTime ExpenseDate { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string VendorName { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public bool IsRecurring { get; set; }
    }

    /// <summary>
    /// ToDate is inclusive. Take caps the rows read; paging applies to those rows.
    /// </summary>
    public class OperatingExpenseFilterDto
    {
        public int? OutletId { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Search { get; set; } = string.Empty;
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// With the defaults, Take 250 and PageSize 10 leave room for 25 pages (250 / 10 = 25). A
        /// request for page 26 would find no rows, because paging applies only to the capped rows.
        /// </summary>
        public int Take { get; set; } = 250;
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;
    }

    public class OperatingExpenseListResultDto
    {
        public List<OperatingExpenseDto> Expenses { get; set; } = new();
        public OperatingExpenseSummaryDto Summary { get; set; } = new();
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// TotalPages is stored beside TotalCount and PageSize rather than computed here.
        /// </summary>
        public int TotalPages { get; set; }
        /// <summary>
        /// A count returned alongside the page, not a row in Expenses.
        /// </summary>
        public int PendingSharedCorrections { get; set; }
    }

    /// <summary>
    /// Totals over every filtered expense, not only the current page.
    /// </summary>
    public class OperatingExpenseSummaryDto
    {
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        /// <summary>
        /// Stored beside Amount and TaxAmount. This type does not compute it.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public int Count { get; set; }
        public List<OperatingExpenseCategorySummaryDto> Categories { get; set; } = new();
    }

    public class OperatingExpenseCategorySummaryDto
    {
        public string Category { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Id 0 posts a new expense through Accounts from PaymentAccountId under OperationId; a
    /// positive Id edits an older report-only expense.
    /// </summary>
    public class OperatingExpenseUpsertDto
    {
        public int Id { get; set; }
        public Guid OperationId { get; set; }
        public int? OutletId { get; set; }
        public List<int> OutletIds { get; set; } = new();
        /// <summary>
        /// A plain int, so a body that omits it sends zero.
        /// </summary>
        public int PaymentAccountId { get; set; }
        public DateTime ExpenseDate { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string VendorName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Cash" here, while the read row's PaymentMethod defaults to empty.
        /// </summary>
        public string PaymentMethod { get; set; } = "Cash";
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public bool IsRecurring { get; set; }
    }
}
