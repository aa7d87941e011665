/*
 * Reads, validates and stores customer-portal settings as one JSON document per tenant and outlet
 * pair, where outlet 0 holds the tenant-wide settings. The admin read and save paths first pass
 * AuthorizeAsync. The public read path has no user check and merges the tenant-wide and outlet
 * rows. Saving validates the DTO, normalises phone numbers and then writes the settings row and an
 * audit row in one transaction.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Messaging;

public sealed class CustomerPortalSettingsService
{
    private readonly PosDbContext db;

    private readonly ICurrentUserContext user;

    public CustomerPortalSettingsService(PosDbContext db, ICurrentUserContext user)
    {
        this.db = db;
        this.user = user;
    }

    /// <summary>
    /// Only super admins pass. The tenant must be positive and present exactly once. Outlet 0 means
    /// tenant-wide scope, and a positive outlet must belong to that tenant and not be deleted;
    /// query filters are ignored so a global filter on Outlets cannot hide it. A negative outlet is
    /// rejected.
    /// </summary>
    private async Task AuthorizeAsync(int tenant, int outlet, CancellationToken ct)
    {
        if (!user.IsSuperAdmin)
            throw new UnauthorizedAccessException();
        if (tenant <= 0 || outlet < 0 || await db.Database
                .SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.ClientTenants WHERE Id={tenant}")
                .SingleAsync(ct) != 1
            || (outlet > 0 && !await db.Outlets.IgnoreQueryFilters()
                .AnyAsync(x => x.Id == outlet && x.ClientTenantId == tenant
                    && !x.IsDeleted, ct)))
            throw new InvalidOperationException(
                "Choose a valid client and outlet.");
    }

    public async Task<CustomerPortalSettingsDto> GetAsync(
        int tenant, int outlet, CancellationToken ct)
    {
        await AuthorizeAsync(tenant, outlet, ct);
        // A pair with no stored row yields a default DTO rather than null.
        return await ReadAsync(db, tenant, outlet, ct)
            ?? new CustomerPortalSettingsDto();
    }

    private static async Task<CustomerPortalSettingsDto?> ReadAsync(
        PosDbContext db, int tenant, int outlet, CancellationToken ct)
    {
        // SingleOrDefaultAsync returns null when no row exists and throws if the pair has more
        // than one row.
        var json = await db.Database.SqlQuery<string?>($"""
            SELECT SettingsJson Value FROM dbo.CustomerPortalSettings
            WHERE ClientTenantId={tenant} AND OutletId={outlet}
            """).SingleOrDefaultAsync(ct);
        return json is null
            ? null
            : JsonSerializer.Deserialize<CustomerPortalSettingsDto>(json);
    }

    public static async Task<CustomerPortalSettingsDto> PublicAsync(
        PosDbContext db, int tenant, int outlet, CancellationToken ct)
    {
        var client = await ReadAsync(db, tenant, 0, ct)
            ?? new CustomerPortalSettingsDto();
        var shop = await ReadAsync(db, tenant, outlet, ct);
        // The outlet row replaces the tenant-wide row only when it exists and sets
        // UseOutletOverride; otherwise the tenant-wide settings are used, or defaults if none are
        // stored.
        var value = shop?.UseOutletOverride == true ? shop : client;
        // The tenant-wide settings must be live as well as the chosen ones. For example, an outlet
        // override that is live under a tenant that is not live still has its promotion and links
        // blanked. The blanking changes the returned object itself, which may be the tenant-wide
        // DTO.
        if (!client.IsLive(DateTime.UtcNow) || !value.IsLive(DateTime.UtcNow))
        {
            value.PromotionsEnabled = false;
            value.ShoppingUrl = value.AndroidUrl = value.IosUrl = "";
            value.PromotionImageUrl = value.PromotionTitle = value.PromotionDescription = "";
        }
        return value;
    }

    public static void Validate(CustomerPortalSettingsDto value)
    {
        // Expiry is bounded to one to 168 hours, which is one week.
        if (value.RepairLinkExpiryHours is < 1 or > 168)
            throw new InvalidOperationException(
                "Repair link expiry must be between 1 and 168 hours.");
        if (new[] {
            value.Address, value.OpeningHours, value.CollectionInstructions,
            value.WarrantyTerms, value.CareInstructions
        }.Any(v => v is null || v.Length > 1000))
            throw new InvalidOperationException(
                "Shop information fields must contain at most 1,000 characters.");
        // These fields must be non-null because the checks below call Length on them directly.
        if (new[] {
            value.LogoUrl, value.Phone, value.Whatsapp, value.DirectionsUrl,
            value.PromotionTitle, value.PromotionDescription,
            value.PromotionImageUrl, value.ShoppingUrl, value.AndroidUrl, value.IosUrl
        }.Any(v => v is null))
            throw new InvalidOperationException(
                "Use empty text for optional fields rather than null values.");
        foreach (var url in new[] {
            value.LogoUrl, value.DirectionsUrl,
            value.PromotionImageUrl, value.ShoppingUrl, value.AndroidUrl, value.IosUrl
        }.Where(v => !string.IsNullOrWhiteSpace(v)))
            if (url.Length > 1000
                || !Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                || parsed.Scheme != "https" || parsed.IsLoopback
                || parsed.UserInfo.Length > 0)
                throw new InvalidOperationException(
                    "Use public HTTPS URLs for logos, directions and promotion links.");
        // Empty phone fields are allowed. A non-empty value is rejected when SmsValues.Phone turns
        // it into empty text.
        foreach (var phone in new[] { value.Phone, value.Whatsapp })
            if (phone.Length > 0 && SmsValues.Phone(phone).Length == 0)
                throw new InvalidOperationException("Enter a valid Indian shop phone number.");
        if (value.PromotionTitle.Length > 80 || value.PromotionDescription.Length > 240)
            throw new InvalidOperationException(
                "Keep the title within 80 characters and description within 240.");
        if (value.StartsAtUtc is not null && value.EndsAtUtc is not null
            && value.EndsAtUtc <= value.StartsAtUtc)
            throw new InvalidOperationException("Promotion end must follow its start.");
    }

    public async Task SaveAsync(
        int tenant, int outlet, CustomerPortalSettingsDto value,
        CancellationToken ct)
    {
        await AuthorizeAsync(tenant, outlet, ct);
        Validate(value);
        // Normalising runs after validation, so the stored JSON holds the SmsValues.Phone form
        // rather than what was typed.
        value.Phone = SmsValues.Phone(value.Phone);
        value.Whatsapp = SmsValues.Phone(value.Whatsapp);
        var json = JsonSerializer.Serialize(value);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // HOLDLOCK keeps the MERGE from racing a concurrent save into a duplicate insert for the
        // same pair.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            MERGE dbo.CustomerPortalSettings WITH(HOLDLOCK) t
            USING(SELECT {tenant} ClientTenantId,{outlet} OutletId) s
            ON t.ClientTenantId=s.ClientTenantId AND t.OutletId=s.OutletId
            WHEN MATCHED THEN UPDATE SET SettingsJson={json}
            WHEN NOT MATCHED THEN INSERT(ClientTenantId,OutletId,SettingsJson)
            VALUES({tenant},{outlet},{json});
            """, ct);
        // The audit row shares the transaction, so the settings change and its record commit
        // together or not at all. The actor reads like "ADMIN · user 7" for role ADMIN and user 7.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT dbo.SmsAudit(ClientTenantId,Actor,Action,Detail)
            VALUES({tenant},{user.RoleCode + " · user " + user.UserId},
                'Customer portal updated',{$"Outlet scope: {outlet}"})
            """, ct);
        await tx.CommitAsync(ct);
    }
}
