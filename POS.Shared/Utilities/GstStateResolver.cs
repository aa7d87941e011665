namespace POS.Shared.Utilities
{
    /// <summary>
    /// Indian GST state/UT codes, the first two digits of a GSTIN. A state is resolved from its
    /// two-digit code, its name, its ISO code (for example IN-KA or KA) or text such as
    /// "29-Karnataka"; anything else gives null.
    /// </summary>
    public static class GstStateResolver
    {
        private static readonly (string Code, string Name, string Iso)[] States =
        {
            ("01", "Jammu and Kashmir", "JK"),
            ("02", "Himachal Pradesh", "HP"),
            ("03", "Punjab", "PB"),
            ("04", "Chandigarh", "CH"),
            ("05", "Uttarakhand", "UT"),
            ("06", "Haryana", "HR"),
            ("07", "Delhi", "DL"),
            ("08", "Rajasthan", "RJ"),
            ("09", "Uttar Pradesh", "UP"),
            ("10", "Bihar", "BR"),
            ("11", "Sikkim", "SK"),
            ("12", "Arunachal Pradesh", "AR"),
            ("13", "Nagaland", "NL"),
            ("14", "Manipur", "MN"),
            ("15", "Mizoram", "MZ"),
            ("16", "Tripura", "TR"),
            ("17", "Meghalaya", "ML"),
            ("18", "Assam", "AS"),
            ("19", "West Bengal", "WB"),
            ("20", "Jharkhand", "JH"),
            ("21", "Odisha", "OR"),
            ("22", "Chhattisgarh", "CT"),
            ("23", "Madhya Pradesh", "MP"),
            ("24", "Gujarat", "GJ"),
            ("26", "Dadra and Nagar Haveli and Daman and Diu", "DH"),
            ("27", "Maharashtra", "MH"),
            ("29", "Karnataka", "KA"),
            ("30", "Goa", "GA"),
            ("31", "Lakshadweep", "LD"),
            ("32", "Kerala", "KL"),
            ("33", "Tamil Nadu", "TN"),
            ("34", "Puducherry", "PY"),
            ("35", "Andaman and Nicobar Islands", "AN"),
            ("36", "Telangana", "TS"),
            ("37", "Andhra Pradesh", "AP"),
            ("38", "Ladakh", "LA"),
            ("97", "Other Territory", "OT")
        };

        /// <summary>
        /// The state code of a GSTIN, or null when it is blank or its first two digits name no
        /// state.
        /// </summary>
        public static string? FromGstin(string? gstin)
        {
            var value = gstin?.Trim();
            if (string.IsNullOrEmpty(value) || value.Length < 2)
            {
                return null;
            }

            var code = value[..2];
            return States.Any(state => state.Code == code) ? code : null;
        }

        public static string? ResolveCode(string? state)
        {
            var value = state?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (value.StartsWith("IN-", StringComparison.OrdinalIgnoreCase))
            {
                value = value[3..];
            }

            foreach (var entry in States)
            {
                if (value == entry.Code ||
                    value.Equals(entry.Name, StringComparison.OrdinalIgnoreCase) ||
                    value.Equals(entry.Iso, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Code;
                }
            }

            // "29-Karnataka" or "29 Karnataka": a leading code is accepted when the rest names the
            // same state.
            if (value.Length > 3 && char.IsDigit(value[0]) && char.IsDigit(value[1]))
            {
                var code = value[..2];
                var rest = value[2..].Trim(' ', '-', '–', ':').Trim();
                var match = States.FirstOrDefault(entry => entry.Code == code);
                if (match.Code is not null && rest.Equals(match.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return code;
                }
            }

            return null;
        }

        /// <summary>
        /// The state name for a code; an unknown code is returned as given.
        /// </summary>
        public static string Name(string code)
            => States.FirstOrDefault(entry => entry.Code == code).Name ?? code;
    }
}
