using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A reference photo or design proof of a custom order, stored as base64. Cleared photos keep
    /// the row with empty content.
    /// </summary>
    [Table("CustomOrderAttachments", Schema = "outlet")]
    public class CustomOrderAttachment : CustomOrderScopedChild
    {
        public string Kind { get; set; } = string.Empty;
        public string StorageKey { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string ContentBase64 { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
    }
}
