namespace POS.Shared.Entities
{
    /// <summary>
    /// A catalogue category placed on a menu, shown in DisplayOrder while active.
    /// </summary>
    public class MenuCategory
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public Menu? Menu { get; set; }
        public int CategoryId { get; set; }
        public Category? Category { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
