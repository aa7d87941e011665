namespace POS.Shared.Entities
{
    /// <summary>
    /// A key/value setting; JSON values hold structured platform settings.
    /// </summary>
    public class AppSetting
    {
        public int Id { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
