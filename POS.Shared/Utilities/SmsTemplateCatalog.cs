/*
 * Lists every SMS notification the system can send, with its message text and named variables, and
 * groups those notifications into modules a client can be granted. Templates are looked up by code
 * through Get, which throws for any code not listed. Each module lists template codes as plain
 * strings, so the two catalogues are tied only by matching codes; each of the 26 template codes
 * appears in exactly one module. SmsField wraps a single value as a one-item read-only list for
 * messages that take one variable.
 */
namespace POS.Shared.Utilities
{
    /// <summary>
    /// One registered SMS notification. Content uses the DLT variable tags {#alphanumeric#},
    /// {#number#} and {#url#}; Variables names them in the order they appear.
    /// </summary>
    public sealed record SmsTemplateDefinition(string Code, string Name, string Content, string[] Variables);

    /// <summary>
    /// Every notification the platform can send. Document messages carry the shop name and the
    /// customer link, one-time codes carry the code, and the test message carries the shop name.
    /// </summary>
    public static class SmsTemplateCatalog
    {
        /// <summary>
        /// Holds the alphanumeric variable tag. Any free-text variable uses it, not only the shop
        /// name: the subscription messages fill it with a date, and Variables gives the meaning of
        /// each slot.
        /// </summary>
        private const string Shop = "{#alphanumeric#}";
        /// <summary>
        /// The URL variable tag. Because these constants are interpolated into Content, each
        /// message stores the literal tag text, not a value.
        /// </summary>
        private const string Link = "{#url#}";
        /// <summary>
        /// The numeric variable tag. Every one-time-code message places it first.
        /// </summary>
        private const string Code = "{#number#}";

        /// <summary>
        /// Codes must stay unique. Get returns the first entry whose code matches, so a second
        /// entry with the same code could never be returned.
        /// </summary>
        public static readonly IReadOnlyList<SmsTemplateDefinition> All =
        [
            new("ZB_DEVICE_RECEIVED", "Device received", $"{Shop} has received your device for repair. Track it here: {Link} - Galdano", ["shop", "link"]),
            new("ZB_REPAIR_APPROVAL_REQUIRED", "Repair approval required", $"{Shop} needs your approval for the repair estimate. Review it here: {Link} - Galdano", ["shop", "link"]),
            new("ZB_REPAIR_READY", "Repair ready", $"Your device at {Shop} is ready for collection. Details: {Link} - Galdano", ["shop", "link"]),
            new("ZB_DEVICE_DELIVERED", "Device delivered", $"{Shop} has handed over your device. Your repair record: {Link} - Galdano", ["shop", "link"]),
            new("ZB_REPAIR_CANCELLED", "Repair cancelled", $"Your repair at {Shop} has been cancelled. Details: {Link} - Galdano", ["shop", "link"]),
            new("ZB_SALE_INVOICE", "Sale invoice", $"Thank you for shopping at {Shop}. View your invoice: {Link} - Galdano", ["shop", "link"]),
            new("ZB_PAYMENT_RECEIVED", "Payment received", $"{Shop} has received your payment. View the updated invoice: {Link} - Galdano", ["shop", "link"]),
            new("ZB_PAYMENT_REMINDER", "Payment reminder", $"A payment is due on your invoice from {Shop}. View it here: {Link} - Galdano", ["shop", "link"]),
            new("ZB_REFUND_COMPLETED", "Refund completed", $"{Shop} has completed your refund. Details: {Link} - Galdano", ["shop", "link"]),
            new("ZB_CREDIT_APPROVAL_OTP", "Credit approval code", $"{Code} is the code to approve a credit sale. Do not share it. - Galdano", ["otp"]),
            new("ZB_CREDIT_APPROVAL_AMOUNT_OTP", "Credit approval code with amount", $"{Code} is the code to approve credit request {Shop} of INR {Shop}. Do not share it. - Galdano", ["otp", "request", "amount"]),
            new("ZB_LOGIN_OTP", "Sign-in code", $"{Code} is your Galdano sign-in code. It expires in 5 minutes. Do not share it.", ["otp"]),
            new("ZB_PASSWORD_RESET_OTP", "Password reset code", $"{Code} is your Galdano password reset code. It expires in 5 minutes. Do not share it.", ["otp"]),
            new("ZB_PASSWORD_CHANGED", "Password changed", "Your Galdano password was changed. If this was not you, contact your account administrator now.", []),
            new("ZB_SUBSCRIPTION_EXPIRY", "Subscription expiry", $"Your Galdano subscription ends on {Shop}. Renew here: {Link}", ["date", "link"]),
            new("ZB_SUBSCRIPTION_RENEWED", "Subscription renewed", $"Your Galdano subscription is renewed until {Shop}. Details: {Link}", ["date", "link"]),
            new("ZB_DOCUMENT_ACCESS_OTP", "Document access code", $"{Code} is your code to open your document. It expires in 5 minutes. Do not share it. - Galdano", ["otp"]),
            new("ZB_SMS_TEST", "Test message", $"This is a test message from {Shop} on Galdano. SMS notifications are working.", ["shop"]),
            new("ZB_ORDER_QUOTE", "Custom order quote", $"{Shop} has sent the quote for your custom order. Review it here: {Link} - Galdano", ["shop", "link"]),
            new("ZB_ORDER_CONFIRMED", "Custom order confirmed", $"{Shop} has confirmed your custom order. Track it here: {Link} - Galdano", ["shop", "link"]),
            new("ZB_ORDER_PROOF", "Custom order design proof", $"{Shop} has shared a design for your approval. Review it here: {Link} - Galdano", ["shop", "link"]),
            new("ZB_ORDER_READY", "Custom order ready", $"Your custom order from {Shop} is ready. Details: {Link} - Galdano", ["shop", "link"]),
            new("ZB_ORDER_DISPATCHED", "Custom order dispatched", $"Your custom order from {Shop} is out for delivery. Track it here: {Link} - Galdano", ["shop", "link"]),
            new("ZB_ORDER_COMPLETED", "Custom order completed", $"Thank you for ordering from {Shop}. Your order and invoice: {Link} - Galdano", ["shop", "link"]),
            new("ZB_ORDER_CANCELLED", "Custom order cancelled", $"Your custom order with {Shop} has been cancelled. Details: {Link} - Galdano", ["shop", "link"]),
            new("ZB_ORDER_PAYMENT", "Custom order payment", $"{Shop} has received your payment for your custom order. Details: {Link} - Galdano", ["shop", "link"])
        ];

        /// <summary>
        /// Throws for a code that is not in the catalogue.
        /// </summary>
        public static SmsTemplateDefinition Get(string code) =>
            All.FirstOrDefault(x => x.Code == code)
            ?? throw new InvalidOperationException($"Unknown SMS notification {code}.");
    }

    /// <summary>
    /// Events holds template codes from SmsTemplateCatalog.All. Nothing here checks them, so a
    /// misspelt code only fails later, when it is passed to Get.
    /// </summary>
    public sealed record SmsModuleDefinition(string Code, string Name, string[] Events);

    /// <summary>
    /// The SMS modules a client can be granted, with the notifications each one covers. It matches
    /// the module map in dbo.SmsEventModules.
    /// </summary>
    public static class SmsModuleCatalog
    {
        /// <summary>
        /// Each template code is listed under exactly one module. A new template code has to be
        /// added to a module here as well as to the template list.
        /// </summary>
        public static readonly IReadOnlyList<SmsModuleDefinition> All =
        [
            new("REPAIRS", "Repairs", ["ZB_DEVICE_RECEIVED", "ZB_REPAIR_APPROVAL_REQUIRED", "ZB_REPAIR_READY", "ZB_DEVICE_DELIVERED", "ZB_REPAIR_CANCELLED"]),
            new("SALES", "Sales", ["ZB_SALE_INVOICE"]),
            new("PAYMENTS", "Payments", ["ZB_PAYMENT_RECEIVED", "ZB_PAYMENT_REMINDER", "ZB_REFUND_COMPLETED"]),
            new("CREDIT", "Credit approvals", ["ZB_CREDIT_APPROVAL_OTP", "ZB_CREDIT_APPROVAL_AMOUNT_OTP"]),
            new("ACCOUNTS", "Accounts", ["ZB_LOGIN_OTP", "ZB_PASSWORD_RESET_OTP", "ZB_PASSWORD_CHANGED"]),
            new("SUBSCRIPTIONS", "Subscription", ["ZB_SUBSCRIPTION_EXPIRY", "ZB_SUBSCRIPTION_RENEWED"]),
            new("DOCUMENTS", "Customer documents", ["ZB_DOCUMENT_ACCESS_OTP"]),
            new("TEST", "Test messages", ["ZB_SMS_TEST"]),
            new("CUSTOM_ORDERS", "Custom orders", ["ZB_ORDER_QUOTE", "ZB_ORDER_CONFIRMED", "ZB_ORDER_PROOF", "ZB_ORDER_READY", "ZB_ORDER_DISPATCHED", "ZB_ORDER_COMPLETED", "ZB_ORDER_CANCELLED", "ZB_ORDER_PAYMENT"])
        ];
    }

    /// <summary>
    /// The variable list of a one-variable message, such as the test SMS with only the shop name.
    /// </summary>
    public sealed class SmsField<T>(T value) : IReadOnlyList<T>
    {
        /// <summary>
        /// Only index 0 is valid. Any other index, including negative ones, throws, which agrees
        /// with Count always being 1.
        /// </summary>
        public T this[int index] => index == 0 ? value : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>
        /// Fixed at 1, because the class always holds exactly one value.
        /// </summary>
        public int Count => 1;

        /// <summary>
        /// Yields the single value once, so a foreach over the list runs exactly one time.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            yield return value;
        }

        /// <summary>
        /// The non-generic enumerator reuses the generic one, so both enumerate the same single
        /// item.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
