/*
 * Layout and text for printed jobsheets: business contacts, header and footer text, terms, bullet
 * style, theme, content layout, and whether a QR code is shown. The terms exist both as plain text
 * with a default sentence and as TermsJson, which starts as an empty JSON array.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// Printed jobsheet layout. OutletId null is the tenant default; TermsJson holds the terms as
    /// a JSON array of strings.
    /// </summary>
    public class JobsheetTemplateSettings
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        /// <summary>
        /// Nullable, so a tenant-wide row and per-outlet rows can share this shape.
        /// </summary>
        public int? OutletId { get; set; }
        public string HeaderTitle { get; set; } = "SERVICE JOB SHEET";
        public string BusinessName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string WhatsAppNumber { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string HeaderText { get; set; } = string.Empty;
        public string FooterText { get; set; } = string.Empty;
        public string TermsAndConditions { get; set; } = "Jobsheet must be produced when taking delivery. Warranty applies only to the repair recorded on this jobsheet. Uncollected devices may be handled according to store policy.";
        public string TermsJson { get; set; } = "[]";
        public string BulletStyle { get; set; } = "Numbered";
        public string Theme { get; set; } = "Premium Emerald";
        public string ContentLayout { get; set; } = "Service Classic";
        public bool ShowQrCode { get; set; } = true;
    }
}
