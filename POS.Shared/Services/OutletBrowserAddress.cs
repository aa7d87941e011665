namespace POS.Shared.Services
{
    /// <summary>
    /// The LAN address at which an outlet's browser workspace is opened, as a Hub reports it.
    /// </summary>
    public static class OutletBrowserAddress
    {
        /// <summary>
        /// Column width of OutletHubRegistrations.BrowserBaseUrl.
        /// </summary>
        public const int MaximumLength = 512;

        /// <summary>
        /// Returns the address as scheme, host, port and path without a trailing slash, or null
        /// when it is blank, not an absolute http or https address, carries credentials, a query
        /// or a fragment, or is too long to store.
        /// </summary>
        public static string? Normalize(string? value)
        {
            var text = value?.Trim();
            if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text, UriKind.Absolute, out var uri))
                return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return null;
            if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
                return null;
            var normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            return normalized.Length <= MaximumLength ? normalized : null;
        }
    }
}
