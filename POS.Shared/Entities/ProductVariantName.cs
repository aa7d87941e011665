/*
 * Stores a named list entry with an Id and an active flag.
 */
namespace POS.Shared.Entities
{
    public class ProductVariantName
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
    }
}
