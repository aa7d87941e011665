namespace POS.Shared.Entities
{
    /// <summary>
    /// The jobsheet numbering series of one outlet (one row per outlet).
    /// </summary>
    public class JobsheetSeriesSettings
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string Prefix { get; set; } = "JOB";
        public string DateToken { get; set; } = string.Empty;
        public int NextNumber { get; set; } = 1;
        public int NumberPadding { get; set; } = 4;
        public bool IsActive { get; set; } = true;
        public Outlet? Outlet { get; set; }
    }
}
