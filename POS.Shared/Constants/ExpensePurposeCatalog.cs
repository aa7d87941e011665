namespace POS.Shared.Constants
{
    /// <summary>
    /// The expense purposes an account-managed expense can be posted under. Code is the Accounts
    /// operation category; ReportCategory is the category the reports show for it, matching the
    /// map of the FinancialOperations expense-report sync trigger (anything else reports as Other).
    /// </summary>
    public static class ExpensePurposeCatalog
    {
        public sealed record Purpose(string Code, string ReportCategory);

        public static IReadOnlyList<Purpose> All { get; } =
        [
            new("TEA_SNACKS", "Staff Meal"),
            new("STAFF_WELFARE", "Staff Meal"),
            new("TRAVEL_CONVEYANCE", "Transport"),
            new("FUEL", "Transport"),
            new("RENT", "Rent"),
            new("UTILITIES", "Utilities"),
            new("INTERNET_PHONE", "Internet"),
            new("REPAIR_MAINTENANCE", "Maintenance"),
            new("HOUSEKEEPING", "Cleaning"),
            new("PACKAGING", "Packaging"),
            new("COURIER_DELIVERY", "Delivery Commission"),
            new("MARKETING_ADVERTISING", "Marketing"),
            new("BANK_CHARGES", "Bank Charges"),
            new("COMMISSION", "Commission"),
            new("MARKETPLACE_COMMISSION", "Marketplace Commission"),
            new("WASTAGE", "Wastage"),
            new("OPERATING_EXPENSE", "Other")
        ];
    }
}
