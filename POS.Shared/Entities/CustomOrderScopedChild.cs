namespace POS.Shared.Entities
{
    /// <summary>
    /// A row that belongs to one custom order and carries the order's tenant and outlet, so its
    /// composite foreign key can only point at an order in the same scope.
    /// </summary>
    public abstract class CustomOrderScopedChild
    {
        public Guid Id { get; set; }
        public Guid CustomOrderId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public CustomOrder? CustomOrder { get; set; }
    }
}
