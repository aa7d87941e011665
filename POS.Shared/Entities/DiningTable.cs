/*
 * Models one dining table of an outlet with a code, a section and a DiningTableStatus. A new table
 * starts Available and active, links to its outlet and lists its TableOrder rows.
 */
using POS.Shared.Enums;

namespace POS.Shared.Entities
{
    public class DiningTable
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Section { get; set; } = string.Empty;
        public DiningTableStatus Status { get; set; } = DiningTableStatus.Available;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<TableOrder> Orders { get; set; } = new List<TableOrder>();
    }
}
