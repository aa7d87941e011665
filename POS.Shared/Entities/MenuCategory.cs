namespace POS.Shared.Entities
{
    /// <summary>
    /// A category of a digital menu, shown in DisplayOrder.
    /// </summary>
    public class MenuCategory
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
