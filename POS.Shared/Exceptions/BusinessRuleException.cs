namespace POS.Shared.Exceptions
{
    /// <summary>
    /// A request that breaks a business rule. The API answers it with 400 and Title (else the
    /// message) as the problem title.
    /// </summary>
    public class BusinessRuleException : Exception
    {
        public BusinessRuleException(string message, string? title = null)
            : base(message)
        {
            Title = title;
        }

        public string? Title { get; }
    }
}
