namespace POS.Shared.Entities
{
    /// <summary>
    /// One debit or credit of a financial journal against one account.
    /// </summary>
    public class FinancialJournalLine
    {
        public long Id { get; set; }
        public long FinancialJournalId { get; set; }
        public int FinancialAccountId { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public string Memo { get; set; } = string.Empty;
        public FinancialJournal FinancialJournal { get; set; } = null!;
        public FinancialAccount FinancialAccount { get; set; } = null!;
    }
}
