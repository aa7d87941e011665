/*
 * Validates custom order requests, supplies default flavour and cake-size catalogues, and builds
 * the rows that belong to an order: production tasks, status events, commands and ledger entries.
 * Mobile numbers, PIN codes and attachment bytes are checked before anything else runs. Stored
 * JSON settings fall back to built-in defaults when they are malformed or too sparse. Delivery
 * locations are read with raw SQL over the context's own connection and then used to check a
 * chosen state and city. Photo limits come from the outlet's booking channel.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public sealed partial class CustomOrderService
{
    /// <summary>
    /// Fallback returned by Flavours when the stored JSON is malformed or yields fewer than two
    /// usable names.
    /// </summary>
    private static readonly string[] DefaultFlavours =
        ["Belgian chocolate", "Vanilla berry", "Red velvet", "Butterscotch", "Fresh fruit", "Chef's recommendation"];
    /// <summary>
    /// Fallback used by CakeSizes under the same rule. Each entry gives a label, a weight in
    /// kilograms, suggested servings and a short note.
    /// </summary>
    private static readonly CustomOrderCakeSizeOption[] DefaultCakeSizes =
    [
        new("0.5 kg", 0.5m, 6, "Small gathering"), new("1 kg", 1m, 12, "Intimate celebration"),
        new("1.5 kg", 1.5m, 20, "Family celebration"), new("2 kg", 2m, 25, "Party size"),
        new("3 kg", 3m, 35, "Large celebration"), new("5 kg", 5m, 60, "Grand event")
    ];
    /// <summary>
    /// Maps each current status to the statuses it may move to, matched ignoring case. Completed
    /// and Cancelled have no key, so they have no outgoing moves. QualityCheck can send an order
    /// back to Production, and DeliveryException can retry delivery or return to Ready. Cancelled
    /// is not listed from QualityCheck onward.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Transitions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Draft"] = ["Enquiry", "Quoted", "Cancelled"], ["Enquiry"] = ["Quoted", "Cancelled"],
        ["Quoted"] = ["Confirmed", "Cancelled"], ["Confirmed"] = ["ProofApproval", "Production", "Cancelled"],
        ["ProofApproval"] = ["Production", "Cancelled"], ["Production"] = ["QualityCheck", "Cancelled"],
        ["QualityCheck"] = ["Ready", "Production"], ["Ready"] = ["OutForDelivery", "Completed"],
        ["OutForDelivery"] = ["Completed", "DeliveryException"], ["DeliveryException"] = ["OutForDelivery", "Ready"]
    };

    /// <summary>
    /// Checks run in order, and the first failure throws InvalidOperationException with a message
    /// for the user. Attachment checks come last because they decode and hash every file.
    /// </summary>
    private static void ValidateCreate(CustomOrderCreateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName) || string.IsNullOrWhiteSpace(request.Mobile)) throw new InvalidOperationException("Customer name and mobile are required.");
        if (!IsValidIndianMobile(request.Mobile)) throw new InvalidOperationException("Enter a valid 10-digit Indian customer mobile number.");
        // Each line needs a positive quantity, a non-negative unit price and a tax rate from 0 to
        // 100 inclusive.
        if (request.Lines.Count == 0 || request.Lines.Any(x => x.Quantity <= 0 || x.UnitPrice < 0 || x.TaxRate < 0 || x.TaxRate > 100)) throw new InvalidOperationException("At least one valid order line is required.");
        if (request.WeightKg <= 0 || request.Servings <= 0) throw new InvalidOperationException("Weight and servings must be positive.");
        // This comparison is exact and case-sensitive, unlike the status table.
        if (request.FulfilmentType is not ("Pickup" or "HomeDelivery")) throw new InvalidOperationException("Fulfilment must be Pickup or HomeDelivery.");
        if (request.FulfilmentType == "HomeDelivery" && (string.IsNullOrWhiteSpace(request.DeliveryAddressLine1) || string.IsNullOrWhiteSpace(request.DeliveryState) || string.IsNullOrWhiteSpace(request.DeliveryCity) || string.IsNullOrWhiteSpace(request.DeliveryPostalCode) || string.IsNullOrWhiteSpace(request.DeliveryMobile))) throw new InvalidOperationException("A delivery address, state, city, postal code and recipient mobile are required.");
        if (request.FulfilmentType == "HomeDelivery" && !IsValidIndianMobile(request.DeliveryMobile)) throw new InvalidOperationException("Enter a valid 10-digit Indian recipient mobile number.");
        // The PIN must be exactly six digit characters, so 560001 passes and 56001 fails.
        if (request.FulfilmentType == "HomeDelivery" && (request.DeliveryPostalCode.Length != 6 || !request.DeliveryPostalCode.All(char.IsDigit))) throw new InvalidOperationException("Enter a valid 6-digit delivery PIN code.");
        // The cap is 8 × 1024 × 1024 = 8,388,608 bytes summed across all files. It uses the
        // declared SizeBytes, before any content is decoded.
        if (request.Attachments.Count > 8 || request.Attachments.Sum(x => x.SizeBytes) > 8L * 1024 * 1024) throw new InvalidOperationException("A maximum of eight private files and 8 MB per order is allowed.");
        foreach (var attachment in request.Attachments)
        {
            // A hex SHA-256 digest is exactly 64 characters long.
            if (attachment.SizeBytes <= 0 || attachment.Sha256.Length != 64 || attachment.ContentType is not ("image/jpeg" or "image/png" or "image/webp")) throw new InvalidOperationException("Only validated JPG, PNG or WebP references are accepted.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(attachment.ContentBase64); }
            catch (FormatException) { throw new InvalidOperationException("Attachment content is invalid."); }
            // The decoded bytes are hashed again and compared with the declared checksum, ignoring
            // case. The decoded length must also equal the declared size.
            var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (bytes.Length != attachment.SizeBytes || actual != attachment.Sha256.ToLowerInvariant() || !HasImageSignature(bytes, attachment.ContentType)) throw new InvalidOperationException("Attachment content, size or checksum is invalid.");
        }
    }

    /// <summary>
    /// Checks the leading magic bytes against the declared type: FF D8 FF for JPEG, the fixed
    /// eight-byte PNG signature, or "RIFF" at offset 0 and "WEBP" at offset 8 for WebP. Any other
    /// type returns false.
    /// </summary>
    private static bool HasImageSignature(byte[] bytes, string contentType) => contentType switch
    {
        "image/jpeg" => bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF,
        "image/png" => bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
        "image/webp" => bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP",
        _ => false
    };

    private static IEnumerable<CustomOrderProductionTask> DefaultTasks(CustomOrder order, DateTime now)
    {
        var stages = new[] { ("Proof", "Approve design proof"), ("Prep", "Bake and prepare"), ("Finish", "Decorate and finish"), ("QualityCheck", "Quality and message check"), ("Pack", "Pack for handover") };
        // Sequence runs from 1 to 5, and due times step back from PromiseAtUtc in two-hour steps.
        // For example, Proof (i=0) is due 10 hours before the promise and Pack (i=4) is due 2
        // hours before.
        return stages.Select((x, i) => new CustomOrderProductionTask { Id = Guid.NewGuid(), CustomOrderId = order.Id, ClientTenantId = order.ClientTenantId, OutletId = order.OutletId, Stage = x.Item1, Title = x.Item2, AssignedTo = order.AssignedTo, Sequence = i + 1, DueAtUtc = order.PromiseAtUtc.AddHours(-(stages.Length - i) * 2) });
    }
    /// <summary>
    /// Copies the order's id, tenant and outlet so the event is scoped exactly like its order.
    /// </summary>
    private static CustomOrderStatusEvent Event(CustomOrder order, string from, string to, string note, string actor, DateTime at) => new() { Id = Guid.NewGuid(), CustomOrderId = order.Id, ClientTenantId = order.ClientTenantId, OutletId = order.OutletId, FromStatus = from, ToStatus = to, Note = note, ChangedBy = actor, ChangedAtUtc = at };
    private static CustomOrderCommand Command(Guid id, int tenant, int outlet, Guid order, string kind, string hash, DateTime at) => new() { Id = id, ClientTenantId = tenant, OutletId = outlet, CustomOrderId = order, Kind = kind, RequestHash = hash, AppliedAtUtc = at };
    /// <summary>
    /// Posts balanced completion entries. The debits are the advance paid and any unpaid balance,
    /// which together equal TotalAmount. The credits are revenue (total minus tax) and output tax.
    /// For example, total 1180, tax 180 and paid 500 give debits of 500 and 680 against credits of
    /// 1000 and 180. Entries are only added to the context here and are not saved.
    /// </summary>
    private void AddCompletionAccounting(CustomOrder order, Guid commandId, DateTime now)
    { var revenue = order.TotalAmount - order.TaxAmount; if (order.PaidAmount > 0) db.CustomOrderAccountEntries.Add(Entry(order, commandId, "Completion", "CUSTOMER_ADVANCES", order.PaidAmount, 0, now)); if (order.TotalAmount > order.PaidAmount) db.CustomOrderAccountEntries.Add(Entry(order, commandId, "Completion", "CUSTOM_ORDER_RECEIVABLE", order.TotalAmount - order.PaidAmount, 0, now)); db.CustomOrderAccountEntries.Add(Entry(order, commandId, "Completion", "CUSTOM_ORDER_REVENUE", 0, revenue, now)); if (order.TaxAmount > 0) db.CustomOrderAccountEntries.Add(Entry(order, commandId, "Completion", "OUTPUT_TAX", 0, order.TaxAmount, now)); }
    private static CustomOrderAccountEntry Entry(CustomOrder order, Guid command, string type, string account, decimal debit, decimal credit, DateTime at) => new() { Id = Guid.NewGuid(), CustomOrderId = order.Id, ClientTenantId = order.ClientTenantId, OutletId = order.OutletId, CommandId = command, EntryType = type, AccountCode = account, Debit = debit, Credit = credit, PostedAtUtc = at };
    /// <summary>
    /// The method is matched ignoring case, and any unrecognised method posts to BANK_CLEARING.
    /// </summary>
    private static string PaymentAccount(string method) => method.ToUpperInvariant() switch { "CASH" => "CASH_ON_HAND", "UPI" => "UPI_CLEARING", "CARD" => "CARD_CLEARING", _ => "BANK_CLEARING" };
    /// <summary>
    /// Names are trimmed, blanks are dropped, duplicates ignoring case collapse to the first
    /// spelling, and at most 20 are kept. A JSON null becomes an empty list, which then falls back
    /// to the defaults.
    /// </summary>
    private static IReadOnlyList<string> Flavours(string json)
    {
        try
        {
            var values = (JsonSerializer.Deserialize<string[]>(json) ?? [])
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(20).ToArray();
            return values.Length >= 2 ? values : DefaultFlavours;
        }
        catch (JsonException) { return DefaultFlavours; }
    }

    private static IReadOnlyList<CustomOrderCakeSizeOption> CakeSizes(string json)
    {
        try
        {
            // An entry needs a non-blank label and a positive weight and servings count. Sorting
            // by weight happens before the 20-item cap, so the lightest twenty are kept.
            var values = (JsonSerializer.Deserialize<CustomOrderCakeSizeOption[]>(json) ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x.Label) && x.WeightKg > 0 && x.SuggestedServings > 0)
                .OrderBy(x => x.WeightKg).Take(20).ToArray();
            return values.Length >= 2 ? values : DefaultCakeSizes;
        }
        catch (JsonException) { return DefaultCakeSizes; }
    }

    private async Task<IReadOnlyList<CustomOrderLocationOption>> DeliveryLocationsAsync(CancellationToken ct)
    {
        // The LEFT JOIN keeps active Indian states that have no active city, returning one row
        // with a null city name.
        const string sql = """
            SELECT s.Code,s.Name,c.Name
            FROM dbo.LocationStates s
            LEFT JOIN dbo.LocationCities c ON c.StateCode=s.Code AND c.IsActive=1
            WHERE s.CountryCode=N'IN' AND s.IsActive=1
            ORDER BY s.Name,c.Name
            """;
        // Uses the EF Core context's own connection. It is opened here only if it was closed, and
        // closed in finally only in that case, so a connection the caller already opened stays
        // open.
        var connection = db.Database.GetDbConnection();
        var close = connection.State != System.Data.ConnectionState.Open;
        if (close) await connection.OpenAsync(ct);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await using var reader = await command.ExecuteReaderAsync(ct);
            // There is one row per state and city pair. The tuple holds a List reference, so
            // cities added on later rows for the same code go into the same list, and the state
            // name from the first row is kept.
            var states = new Dictionary<string, (string Name, List<string> Cities)>();
            while (await reader.ReadAsync(ct))
            {
                var code = reader.GetString(0);
                if (!states.TryGetValue(code, out var state)) state = (reader.GetString(1), []);
                if (!reader.IsDBNull(2)) state.Cities.Add(reader.GetString(2));
                states[code] = state;
            }
            return states.Select(x => new CustomOrderLocationOption(x.Key, x.Value.Name, x.Value.Cities)).ToArray();
        }
        finally { if (close) await connection.CloseAsync(); }
    }

    private async Task ValidateDeliveryLocationAsync(string state, string city, CancellationToken ct)
    {
        // Matches on state name rather than code, ignoring case and surrounding spaces. A null
        // state matches nothing, and a state with no active cities always fails.
        var location = (await DeliveryLocationsAsync(ct)).FirstOrDefault(x => x.StateName.Equals(state?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (location is null || !location.Cities.Contains(city?.Trim() ?? "", StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Select a valid delivery state and city from the current location catalogue.");
    }

    private static bool IsValidIndianMobile(string value)
    {
        // Preserve familiar customer separators while rejecting letters or
        // symbols before accepting only a canonical Indian mobile number.
        if (string.IsNullOrWhiteSpace(value) || value.Any(c => !char.IsAsciiDigit(c) && c is not (' ' or '(' or ')' or '+' or '-'))) return false;
        // For example, "+91 98765-43210" gives 919876543210, the 91 prefix is stripped, and
        // 9876543210 passes because it starts with 9. "0 98765 43210" gives 11 digits and fails.
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        // Accept only an exact 91 dial code; other country codes are rejected.
        if (digits.Length == 12 && digits.StartsWith("91")) digits = digits[2..];
        return digits.Length == 10 && digits[0] is >= '6' and <= '9';
    }
    /// <summary>
    /// Malformed JSON yields an empty map, so it looks the same as having no prices set.
    /// </summary>
    private static IReadOnlyDictionary<string, decimal> Prices(string json)
    { try { return JsonSerializer.Deserialize<Dictionary<string, decimal>>(json) ?? []; } catch (JsonException) { return new Dictionary<string, decimal>(); } }
    private static IReadOnlyList<CustomOrderWeightPrice> WeightPrices(string json)
    { try { return JsonSerializer.Deserialize<List<CustomOrderWeightPrice>>(json) ?? []; } catch (JsonException) { return Array.Empty<CustomOrderWeightPrice>(); } }
    /// <summary>
    /// Query filters are bypassed and the lookup uses the explicit tenant and outlet. With no
    /// channel row or a null MaxPhotos, the limit is 4.
    /// </summary>
    private async Task ValidatePhotoCountAsync(int tenant, int outlet, int count, CancellationToken ct)
    { var max = await db.CustomOrderBookingChannels.IgnoreQueryFilters().Where(x => x.ClientTenantId == tenant && x.OutletId == outlet).Select(x => x.MaxPhotos).FirstOrDefaultAsync(ct) ?? 4; if (count > max) throw new InvalidOperationException($"This outlet allows up to {max} photos."); }
    /// <summary>
    /// Returns lowercase hex SHA-256 of the UTF-8 JSON serialization, so two values hash equally
    /// only when they serialize to identical text.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)))).ToLowerInvariant();
}
