using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// The replay record of one applied custom-order command: its id, kind and request hash.
    /// </summary>
    [Table("CustomOrderCommands", Schema = "outlet")]
    public class CustomOrderCommand
    {
        public Guid Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public Guid CustomOrderId { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string RequestHash { get; set; } = string.Empty;
        public DateTime AppliedAtUtc { get; set; }
    }
}
