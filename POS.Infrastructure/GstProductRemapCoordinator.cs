/*
 * Applies an approved GST amendment's new tax facts to product masters, outlet by outlet, inside
 * serializable transactions guarded by SQL Server application locks. RequestAsync builds one
 * immutable, hash-sealed command per outlet from the amendment. It applies that command directly
 * where no Primary hub holds the outlet, or leaves it Pending otherwise. CaptureAsync applies a
 * command locally and records it for offline synchronization. ApplyUploadedAsync replays a
 * Primary's uploaded application after checking it against the retained command and the current
 * catalog, then marks the command Complete. Stored commands and application receipts are compared
 * by hash, so a replay is idempotent and any drift throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
namespace POS.Infrastructure;

public static class GstProductRemapCoordinator
{
    /// <summary>
    /// Upper bound on the UTF-8 JSON size of one application: 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    const int MaximumApplicationBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Both hashes delegate to the shared store hash. ValidateCommandIdentity requires a command
    /// hash to be exactly 64 uppercase hexadecimal characters.
    /// </summary>
    public static string CommandHash(GstProductRemapCommandFactsDto command)
        => OutletStockTransferStore.Hash(command);

    public static string ApplicationHash(GstProductRemapApplicationDto application)
        => OutletStockTransferStore.Hash(application);

    /// <summary>
    /// Splits on commas, trims entries, drops empty ones, removes case-insensitive duplicates (the
    /// first spelling wins) and sorts. Example: " 8517, 85 ,8517" becomes "85,8517". Null yields an
    /// empty string.
    /// </summary>
    public static string NormalizeScope(string value) => string.Join(",",
        (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Creates or verifies each outlet's command and completes Cloud-owned outlets immediately. The
    /// result counts updated products, completed outlets and outlets left Pending for a Primary.
    /// </summary>
    public static async Task<GstAmendmentApplyResultDto> RequestAsync(
        PosDbContext db, int tenant, long amendmentId, CancellationToken cancellationToken)
    {
        if (tenant <= 0 || amendmentId <= 0)
            throw new InvalidOperationException("Select a tenant and an approved GST amendment.");
        // The method opens its own serializable transaction, so an ambient one is refused rather
        // than nested.
        if (db.Database.CurrentTransaction is not null)
            throw new InvalidOperationException("GST product remap coordination requires its own transaction.");

        // Drops tracked entities so that the products loaded later reflect the database inside
        // this transaction and not earlier state.
        db.ChangeTracker.Clear();
        await using var transaction = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        // Any exception before CommitAsync leaves the transaction uncommitted, and disposing it
        // rolls back every insert and product change made for all outlets.
        try
        {
            // Outlet 0 forms a tenant-and-amendment-wide lock name, which serializes concurrent
            // requests for the same amendment. ApplyLocalAsync later takes the per-outlet lock as
            // well.
            await AcquireLockAsync(db, tenant, 0, amendmentId, cancellationToken);
            var amendment = await ReadAmendmentAsync(db, tenant, amendmentId, cancellationToken);
            ValidateApprovedAmendment(amendment);

            // Outlets are read in ascending Id order, so repeated requests visit them, and take
            // their per-outlet locks, in the same sequence.
            var outlets = await db.Outlets.IgnoreQueryFilters().AsNoTracking()
                .Where(x => x.ClientTenantId == tenant)
                .Select(x => x.Id)
                .OrderBy(x => x)
                .ToListAsync(cancellationToken);

            int directlyUpdated = 0, completed = 0, pending = 0;
            foreach (var outlet in outlets)
            {
                // At most one command exists per tenant, outlet and amendment. The
                // UPDLOCK/HOLDLOCK read keeps that row, or the gap where it would go, locked until
                // commit.
                var stored = await ReadCommandByAmendmentAsync(
                    db, tenant, outlet, amendmentId, cancellationToken);
                GstProductRemapCommandDto command;
                // First request for this outlet: a fresh CommandId is minted, and the command is
                // stored Pending with its serialized facts and their hash.
                if (stored is null)
                {
                    var facts = BuildCommand(amendment, outlet, Guid.NewGuid());
                    var hash = CommandHash(facts);
                    command = new GstProductRemapCommandDto { Command = facts, PayloadHash = hash };
                    await db.Database.ExecuteSqlInterpolatedAsync($"""
                        INSERT dbo.GstProductRemapCommands
                            (CommandId,AmendmentId,ClientTenantId,OutletId,PayloadJson,PayloadHash,Status,LastError,CreatedAtUtc)
                        VALUES
                            ({facts.CommandId},{facts.AmendmentId},{facts.ClientTenantId},{facts.OutletId},{JsonSerializer.Serialize(facts)},{hash},N'Pending',N'',SYSUTCDATETIME());
                        """, cancellationToken);
                }
                else
                {
                    // A retained command must still match the amendment, rebuilt here with the
                    // same CommandId, and its own stored facts. Either mismatch means the
                    // amendment or the stored payload changed since the command was issued.
                    command = ParseStoredCommand(stored);
                    if (!string.Equals(CommandHash(BuildCommand(amendment, outlet, command.Command.CommandId)),
                                       command.PayloadHash, StringComparison.Ordinal)
                        || !string.Equals(CommandHash(command.Command), command.PayloadHash, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "The retained GST product-remap command differs from the approved amendment. Review the immutable command before retrying.");
                }

                // An outlet counts as Primary-owned when a Primary registration has claimed
                // authority or has operational data ready. Such an outlet's products are changed
                // only by its uploaded application.
                bool hasPrimary = await db.Database.SqlQuery<int>($"""
                    SELECT COUNT(*) AS Value
                    FROM dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK)
                    WHERE ClientTenantId={tenant} AND OutletId={outlet} AND HubRole=N'Primary'
                      AND (AuthorityClaimed=1 OR OperationalDataReady=1)
                    """).SingleAsync(cancellationToken) > 0;

                // A command inserted just above has no stored row and so never counts as Complete
                // here. A previously completed outlet is counted but not reapplied.
                if (string.Equals(stored?.Status, "Complete", StringComparison.Ordinal))
                    completed++;
                else if (hasPrimary)
                    pending++;
                else
                {
                    // No active Primary: the Cloud applies the change itself. Because
                    // ApplyLocalAsync returns a retained receipt when one exists, a rerun after a
                    // partial failure does not change products twice.
                    var local = await ApplyLocalAsync(db, command, tenant, outlet, cancellationToken);
                    directlyUpdated += local.Application.Products.Count;
                    await db.Database.ExecuteSqlInterpolatedAsync($"""
                        UPDATE dbo.GstProductRemapCommands
                        SET Status=N'Complete',CompletedAtUtc=SYSUTCDATETIME(),LastError=N''
                        WHERE CommandId={command.Command.CommandId} AND ClientTenantId={tenant} AND OutletId={outlet};
                        """, cancellationToken);
                    completed++;
                }
            }
            // A single commit covers every outlet's command rows, product changes and receipts.
            await transaction.CommitAsync(cancellationToken);
            return new GstAmendmentApplyResultDto
            {
                AmendmentId = amendmentId,
                UpdatedProductCount = directlyUpdated,
                CompletedOutletCount = completed,
                PendingOutletCount = pending,
                StatusMessage = pending == 0
                    ? $"GST product remap completed for {completed} outlet(s)."
                    : $"Updated {directlyUpdated} Cloud-owned product(s); {pending} Primary outlet command(s) are retained until their accepted application uploads."
            };
        }
        finally { await transaction.DisposeAsync(); }
    }

    /// <summary>
    /// Applies a command locally and queues it for synchronization. Unlike RequestAsync, this
    /// method does not reject an existing ambient transaction before beginning its own.
    /// </summary>
    public static async Task CaptureAsync(
        PosDbContext db, GstProductRemapCommandDto command,
        IOfflineOperationRecorder recorder, CancellationToken cancellationToken)
    {
        db.ChangeTracker.Clear();
        await using var transaction = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            var local = await ApplyLocalAsync(
                db, command, command.Command.ClientTenantId, command.Command.OutletId, cancellationToken);
            // The operation is recorded only when the receipt was newly created, so a repeated
            // capture of the same command queues nothing further. Recording happens before commit,
            // so a recorder failure prevents the commit.
            if (local.Created)
                await recorder.RecordAsync(
                    "GstProductRemap", "Apply", command.Command.CommandId.ToString("D"),
                    local.Application, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally { await transaction.DisposeAsync(); }
    }

    /// <summary>
    /// Accepts a Primary outlet's uploaded application inside the caller's transaction and returns
    /// the receipt Id. A byte-identical resend returns the existing Id instead of failing.
    /// </summary>
    public static async Task<long> ApplyUploadedAsync(
        PosDbContext db, GstProductRemapApplicationDto application,
        int tenant, int outlet, CancellationToken cancellationToken)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("GST product remap replay and acknowledgement require one transaction.");
        // Structural and size checks run before any lock or database read.
        ValidateApplicationEnvelope(application, tenant, outlet);
        EnsureApplicationSize(application);

        var command = application.ApprovedCommand;
        await AcquireLockAsync(db, tenant, outlet, command.Command.AmendmentId, cancellationToken);
        // The Cloud must already hold this exact command for the tenant and outlet. An upload
        // cannot introduce a new command.
        var stored = await ReadCommandByIdAsync(db, tenant, outlet, command.Command.CommandId, cancellationToken)
            ?? throw new InvalidOperationException("The Cloud-approved GST product-remap command is missing.");
        var expected = ParseStoredCommand(stored);
        // Three checks: the uploaded hash equals the stored hash, the stored facts still hash to
        // that value, and the uploaded facts hash to it too.
        if (!string.Equals(expected.PayloadHash, command.PayloadHash, StringComparison.Ordinal)
            || !string.Equals(CommandHash(expected.Command), expected.PayloadHash, StringComparison.Ordinal)
            || !string.Equals(CommandHash(command.Command), command.PayloadHash, StringComparison.Ordinal))
            throw new InvalidOperationException("The uploaded GST product-remap application differs from the immutable Cloud command.");
        var applicationHash = ApplicationHash(application);
        var existing = await ReadApplicationAsync(db, tenant, outlet, command.Command.CommandId, cancellationToken);
        // An existing receipt is accepted only when both the application hash and the command hash
        // are identical, which makes retried uploads idempotent.
        if (existing is not null)
        {
            if (!string.Equals(existing.PayloadHash, applicationHash, StringComparison.Ordinal)
                || !string.Equals(existing.CommandHash, command.PayloadHash, StringComparison.Ordinal))
                throw new InvalidOperationException("A different GST product-remap application was already accepted for this command.");
            return existing.Id;
        }
        // A command completed without a Primary receipt was applied by the Cloud itself. Applying
        // a Primary's application on top of it would double-apply, so the upload is refused.
        if (string.Equals(stored.Status, "Complete", StringComparison.Ordinal))
            throw new InvalidOperationException("The GST product-remap command is complete without this Primary application. Reconciliation is required.");

        await ValidateCommandAgainstAmendmentAsync(db, command, tenant, outlet, cancellationToken);
        // The Cloud's matching product set must equal the uploaded set exactly, compared as sorted
        // SyncIds. Products added or removed on either side block the upload until the catalogs
        // agree.
        var matched = MatchingProducts(await LoadOutletProductsAsync(db, tenant, outlet, cancellationToken), command.Command)
            .OrderBy(x => x.SyncId).ToList();
        var payload = application.Products;
        if (!matched.Select(x => x.SyncId).Order().SequenceEqual(payload.Select(x => x.ProductSyncId).Order()))
            throw new InvalidOperationException("The Primary GST remap product set differs from the Cloud catalog. Synchronize and reconcile the catalog before retrying.");
        // ToDictionary cannot throw here, because ValidateApplicationEnvelope already rejected
        // duplicate ProductSyncIds.
        var facts = payload.ToDictionary(x => x.ProductSyncId);
        foreach (var product in matched)
        {
            // Each product's Before values must equal the Cloud's current values before the After
            // values, including the Primary's timestamp, are copied onto the tracked entity.
            var item = facts[product.SyncId];
            ValidateProductFacts(item, product.HsnCode ?? string.Empty, product.GstType, product.TaxRate, product.CessRate, command.Command);
            product.GstType = item.AfterGstType;
            product.TaxRate = item.AfterTaxRate;
            product.CessRate = item.AfterCessRate;
            product.UpdatedAt = item.AfterUpdatedAt;
        }
        // Product changes are saved first. The receipt insert and the Id read-back then run in the
        // same transaction.
        await db.SaveChangesAsync(cancellationToken);
        await InsertApplicationAsync(db, application, applicationHash, cancellationToken);
        var id = await db.Database.SqlQuery<long>($"""
            SELECT Id AS Value FROM dbo.GstProductRemapApplications
            WHERE ClientTenantId={tenant} AND OutletId={outlet} AND CommandId={command.Command.CommandId}
            """).SingleAsync(cancellationToken);
        // Completion must move exactly one Pending row. If another path already completed it,
        // error 51217 aborts, and the caller's transaction can then roll back the product changes.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE dbo.GstProductRemapCommands
            SET Status=N'Complete',CompletedAtUtc=SYSUTCDATETIME(),LastError=N''
            WHERE CommandId={command.Command.CommandId} AND ClientTenantId={tenant} AND OutletId={outlet} AND Status=N'Pending';
            IF @@ROWCOUNT<>1 THROW 51217,'GST product-remap completion could not be acknowledged.',1;
            """, cancellationToken);
        return id;
    }

    /// <summary>
    /// Application is the new or retained receipt payload. Created is true only when this call
    /// changed products and inserted the receipt.
    /// </summary>
    private sealed record LocalApplyResult(GstProductRemapApplicationDto Application, bool Created);

    /// <summary>
    /// Shared by RequestAsync and CaptureAsync. It validates the command, takes the per-outlet
    /// lock, and either returns the retained receipt or applies the command and writes a new one.
    /// </summary>
    private static async Task<LocalApplyResult> ApplyLocalAsync(
        PosDbContext db, GstProductRemapCommandDto command, int tenant, int outlet,
        CancellationToken cancellationToken)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("GST product changes, receipt and synchronization record require one transaction.");
        ValidateCommandIdentity(command, tenant, outlet);
        await AcquireLockAsync(db, tenant, outlet, command.Command.AmendmentId, cancellationToken);
        // Rechecks the command against the current amendment, so a command issued before the
        // amendment was edited cannot be applied.
        await ValidateCommandAgainstAmendmentAsync(db, command, tenant, outlet, cancellationToken);

        var existing = await ReadApplicationAsync(db, tenant, outlet, command.Command.CommandId, cancellationToken);
        if (existing is not null)
        {
            // The retained receipt's payload is rehashed after deserialization and must match its
            // stored hash. It must also belong to this command's hash.
            var stored = JsonSerializer.Deserialize<GstProductRemapApplicationDto>(existing.PayloadJson)
                ?? throw new InvalidOperationException("The retained GST product-remap receipt is invalid.");
            if (!string.Equals(existing.PayloadHash, ApplicationHash(stored), StringComparison.Ordinal)
                || !string.Equals(existing.CommandHash, command.PayloadHash, StringComparison.Ordinal))
                throw new InvalidOperationException("The retained GST product-remap receipt conflicts with this command.");
            return new LocalApplyResult(stored, false);
        }

        // The products are tracked entities, so the property changes below are written by
        // SaveChangesAsync.
        var products = await LoadOutletProductsAsync(db, tenant, outlet, cancellationToken);
        // One timestamp is shared by AppliedAtUtc and every product's AfterUpdatedAt, which
        // ValidateApplicationEnvelope requires on upload.
        var appliedAt = DateTime.UtcNow;
        var application = new GstProductRemapApplicationDto
        {
            ApprovedCommand = command,
            AppliedAtUtc = appliedAt,
            Products = MatchingProducts(products, command.Command).OrderBy(x => x.SyncId).Select(product => new GstProductRemapProductDto
            {
                ProductSyncId = product.SyncId,
                HsnCode = product.HsnCode ?? string.Empty,
                BeforeGstType = product.GstType,
                BeforeTaxRate = product.TaxRate,
                BeforeCessRate = product.CessRate,
                BeforeUpdatedAt = product.UpdatedAt,
                AfterGstType = command.Command.GstType,
                AfterTaxRate = command.Command.TaxRate,
                AfterCessRate = command.Command.CessRate,
                AfterUpdatedAt = appliedAt
            }).ToList()
        };
        // The size limit is checked before any product is modified, so an oversized remap throws
        // with the products untouched.
        EnsureApplicationSize(application);
        var selected = application.Products.Select(x => x.ProductSyncId).ToHashSet();
        // Only products captured in the receipt are changed, so the receipt and the master data
        // stay consistent.
        foreach (var product in products.Where(x => selected.Contains(x.SyncId)))
        {
            product.GstType = command.Command.GstType;
            product.TaxRate = command.Command.TaxRate;
            product.CessRate = command.Command.CessRate;
            product.UpdatedAt = appliedAt;
        }
        await db.SaveChangesAsync(cancellationToken);
        await InsertApplicationAsync(db, application, ApplicationHash(application), cancellationToken);
        return new LocalApplyResult(application, true);
    }

    private static async Task InsertApplicationAsync(
        PosDbContext db, GstProductRemapApplicationDto application,
        string payloadHash, CancellationToken cancellationToken)
    {
        var command = application.ApprovedCommand;
        // Identifiers are taken from the approved command. Callers have already checked that they
        // equal the tenant and outlet being processed.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT dbo.GstProductRemapApplications
                (CommandId,AmendmentId,ClientTenantId,OutletId,PayloadJson,PayloadHash,CommandHash,AppliedAtUtc)
            VALUES
                ({command.Command.CommandId},{command.Command.AmendmentId},{command.Command.ClientTenantId},{command.Command.OutletId},
                 {JsonSerializer.Serialize(application)},{payloadHash},{command.PayloadHash},{application.AppliedAtUtc});
            """, cancellationToken);
    }


    /// <summary>
    /// Confirms that the outlet belongs to the tenant and that the amendment is still approved. It
    /// also confirms that rebuilding the command from the current amendment with the same CommandId
    /// gives the same hash.
    /// </summary>
    private static async Task ValidateCommandAgainstAmendmentAsync(
        PosDbContext db, GstProductRemapCommandDto command, int tenant, int outlet,
        CancellationToken cancellationToken)
    {
        ValidateCommandIdentity(command, tenant, outlet);
        if (!await db.Outlets.IgnoreQueryFilters().AnyAsync(
            x => x.Id == outlet && x.ClientTenantId == tenant, cancellationToken))
            throw new InvalidOperationException("GST product-remap command outlet does not belong to its tenant.");
        var amendment = await ReadAmendmentAsync(
            db, tenant, command.Command.AmendmentId, cancellationToken);
        ValidateApprovedAmendment(amendment);
        if (!string.Equals(CommandHash(BuildCommand(amendment, outlet, command.Command.CommandId)),
                           command.PayloadHash, StringComparison.Ordinal))
            throw new InvalidOperationException("GST amendment facts changed after this remap command was approved.");
    }

    /// <summary>
    /// Rejects empty or foreign identities, rates outside 0–100, a blank or overlong GST type (over
    /// 30) or notification number (over 100), and a missing effective date. It also rejects a scope
    /// that is not already in normalized form, a hash that is not 64 uppercase hex characters, and
    /// facts whose hash differs from the claimed one.
    /// </summary>
    private static void ValidateCommandIdentity(
        GstProductRemapCommandDto command, int tenant, int outlet)
    {
        var facts = command?.Command ?? throw new InvalidOperationException("GST product-remap command facts are missing.");
        if (facts.CommandId == Guid.Empty || facts.AmendmentId <= 0
            || facts.ClientTenantId != tenant || facts.OutletId != outlet
            || facts.TaxRate is < 0 or > 100 || facts.CessRate is < 0 or > 100
            || facts.SourceTaxRate is < 0 or > 100 || facts.SourceCessRate is < 0 or > 100
            || string.IsNullOrWhiteSpace(facts.GstType)
            || facts.GstType.Length > 30
            || string.IsNullOrWhiteSpace(facts.NotificationNumber)
            || facts.NotificationNumber.Length > 100 || facts.EffectiveFrom == default
            || NormalizeScope(facts.HsnSacScope) != facts.HsnSacScope
            || string.IsNullOrWhiteSpace(command.PayloadHash) || command.PayloadHash.Length != 64
            || command.PayloadHash.Any(ch => !Uri.IsHexDigit(ch) || char.IsLower(ch))
            || !string.Equals(CommandHash(facts), command.PayloadHash, StringComparison.Ordinal))
            throw new InvalidOperationException("GST product-remap command identity, scope or immutable hash is invalid.");
    }

    /// <summary>
    /// An upload needs a valid command for this tenant and outlet and a non-default AppliedAtUtc.
    /// Each product Id must be non-empty and unique, and every AfterUpdatedAt must equal
    /// AppliedAtUtc.
    /// </summary>
    private static void ValidateApplicationEnvelope(
        GstProductRemapApplicationDto application, int tenant, int outlet)
    {
        if (application is null)
            throw new InvalidOperationException("GST product-remap application is missing.");
        ValidateCommandIdentity(application.ApprovedCommand, tenant, outlet);
        if (application.AppliedAtUtc == default
            || application.Products.GroupBy(x => x.ProductSyncId)
                .Any(x => x.Key == Guid.Empty || x.Count() != 1)
            || application.Products.Any(x => x.AfterUpdatedAt != application.AppliedAtUtc))
            throw new InvalidOperationException("GST product-remap application identities or timestamps are invalid.");
    }

    private static void EnsureApplicationSize(GstProductRemapApplicationDto application)
    {
        // Measures the full JSON envelope, command included, in UTF-8 bytes rather than
        // characters, so multi-byte text counts fully.
        long bytes = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(application));
        if (bytes > MaximumApplicationBytes)
            throw new InvalidOperationException(
                $"This GST product remap contains {application.Products.Count:N0} product facts and is too large for one durable synchronization operation. Split the HSN scope into smaller approved amendments; no product was changed.");
    }

    /// <summary>
    /// Before values must equal the product's current HSN code, type and rates, compared ordinally
    /// and exactly. After values must equal the command's target facts.
    /// </summary>
    private static void ValidateProductFacts(
        GstProductRemapProductDto facts, string hsnCode, string gstType, decimal taxRate,
        decimal cessRate, GstProductRemapCommandFactsDto command)
    {
        if (!string.Equals(facts.HsnCode, hsnCode, StringComparison.Ordinal)
            || !string.Equals(facts.BeforeGstType, gstType, StringComparison.Ordinal)
            || facts.BeforeTaxRate != taxRate || facts.BeforeCessRate != cessRate
            || !string.Equals(facts.AfterGstType, command.GstType, StringComparison.Ordinal)
            || facts.AfterTaxRate != command.TaxRate || facts.AfterCessRate != command.CessRate
            || facts.AfterUpdatedAt == default)
            throw new InvalidOperationException("A GST product-remap item differs from the retained product or approved final tax facts.");
    }

    /// <summary>
    /// Selects products covered by the command. A non-empty scope matches on HSN prefixes. An empty
    /// scope matches products that carry the source rule's rates, or nothing when there is no
    /// source rule.
    /// </summary>
    private static IEnumerable<Product> MatchingProducts(
        IEnumerable<Product> products, GstProductRemapCommandFactsDto command)
    {
        var prefixes = command.HsnSacScope.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With no HSN prefixes, rate equality is the only selector. Example: source rates 12 and 0
        // match every product with TaxRate 12 and CessRate 0.
        if (prefixes.Length == 0)
            return command.SourceTaxRuleExists
                ? products.Where(product => product.TaxRate == command.SourceTaxRate
                                            && product.CessRate == command.SourceCessRate)
                : [];
        // Prefix match on the trimmed HSN code, ignoring case. Example: scope "85,8517" and code "
        // 851712 " match through "85". Products with a blank HSN code never match a non-empty
        // scope.
        return products.Where(product => !string.IsNullOrWhiteSpace(product.HsnCode)
            && prefixes.Any(prefix => product.HsnCode!.Trim()
                .StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Products belong to an outlet through their category. A product without a category is never
    /// loaded and so never remapped. The rows are tracked and sorted by SyncId.
    /// </summary>
    private static Task<List<Product>> LoadOutletProductsAsync(
        PosDbContext db, int tenant, int outlet, CancellationToken cancellationToken)
        => db.Products.Include(x => x.Category)
            .Where(x => x.ClientTenantId == tenant && x.Category != null && x.Category.OutletId == outlet)
            .OrderBy(x => x.SyncId).ToListAsync(cancellationToken);

    /// <summary>
    /// Deterministic for a given amendment, outlet and CommandId, which lets callers rebuild and
    /// rehash a command to detect drift. Scope is normalized, text fields trimmed, and
    /// EffectiveFrom reduced to its date.
    /// </summary>
    private static GstProductRemapCommandFactsDto BuildCommand(
        AmendmentRow amendment, int outlet, Guid commandId) => new()
    {
        CommandId = commandId,
        AmendmentId = amendment.Id,
        ClientTenantId = amendment.ClientTenantId,
        OutletId = outlet,
        SourceTaxRuleId = amendment.TaxRuleId,
        SourceTaxRuleExists = amendment.SourceTaxRuleExists,
        SourceTaxRate = amendment.SourceTaxRate,
        SourceCessRate = amendment.SourceCessRate,
        ActivatedTaxRuleId = amendment.ActivatedTaxRuleId,
        HsnSacScope = NormalizeScope(amendment.HsnSacScope),
        GstType = amendment.GstType.Trim(),
        TaxRate = amendment.GstPercent,
        CessRate = amendment.CessPercent,
        EffectiveFrom = amendment.EffectiveFrom.Date,
        NotificationNumber = amendment.NotificationNumber.Trim()
    };

    /// <summary>
    /// Only Scheduled or Active amendments that already have an activated tax rule, a GST type and
    /// a notification number may drive a remap.
    /// </summary>
    private static void ValidateApprovedAmendment(AmendmentRow amendment)
    {
        if (amendment.Id <= 0 || amendment.ClientTenantId <= 0
            || amendment.Status is not ("Scheduled" or "Active")
            || amendment.ActivatedTaxRuleId is null
            || string.IsNullOrWhiteSpace(amendment.GstType)
            || string.IsNullOrWhiteSpace(amendment.NotificationNumber))
            throw new InvalidOperationException(
                "Only an approved GST amendment with an activated tax rule can update product masters.");
    }

    /// <summary>
    /// Reads the amendment with its source tax rule's rates. When the source rule is absent,
    /// SourceTaxRuleExists is false and both source rates read as 0. HOLDLOCK keeps the amendment
    /// row stable until the transaction ends.
    /// </summary>
    private static async Task<AmendmentRow> ReadAmendmentAsync(
        PosDbContext db, int tenant, long amendmentId, CancellationToken cancellationToken)
        => await db.Database.SqlQuery<AmendmentRow>($"""
            SELECT a.Id,a.ClientTenantId,a.TaxRuleId,a.ActivatedTaxRuleId,a.HsnSacScope,a.GstType,
                   a.GstPercent,a.CessPercent,a.EffectiveFrom,a.NotificationNumber,a.Status,
                   CONVERT(bit,CASE WHEN source.Id IS NULL THEN 0 ELSE 1 END) SourceTaxRuleExists,
                   ISNULL(source.GstPercent,CONVERT(decimal(9,2),0)) SourceTaxRate,
                   ISNULL(source.CessPercent,CONVERT(decimal(9,2),0)) SourceCessRate
            FROM dbo.GstAmendments a WITH(HOLDLOCK)
            LEFT JOIN dbo.TaxRules source ON source.Id=a.TaxRuleId
            WHERE a.Id={amendmentId} AND a.ClientTenantId={tenant}
            """).SingleOrDefaultAsync(cancellationToken)
        ?? throw new InvalidOperationException("GST amendment was not found for this tenant.");

    /// <summary>
    /// Takes an exclusive sp_getapplock owned by the transaction, so it is released at commit or
    /// rollback. Waiting beyond 15,000 ms, or any other negative result, raises error 51216.
    /// </summary>
    private static async Task AcquireLockAsync(
        PosDbContext db, int tenant, int outlet, long amendment, CancellationToken cancellationToken)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("GST product remap lock requires a transaction.");
        // The name combines tenant, outlet and amendment. Outlet 0 is used by RequestAsync for the
        // amendment-wide lock.
        var resource = $"GST-PRODUCT-REMAP:{tenant}:{outlet}:{amendment}";
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            DECLARE @result int;
            EXEC @result=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;
            IF @result<0 THROW 51216,'GST product remap is busy. Retry shortly.',1;
            """, cancellationToken);
    }

    /// <summary>
    /// The row classes receive raw SqlQuery results, mapped by column name.
    /// </summary>
    private sealed class CommandRow
    {
        public Guid CommandId { get; set; }
        public string PayloadJson { get; set; } = string.Empty;
        public string PayloadHash { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }
    private sealed class ApplicationRow
    {
        public long Id { get; set; }
        public string PayloadJson { get; set; } = string.Empty;
        public string PayloadHash { get; set; } = string.Empty;
        public string CommandHash { get; set; } = string.Empty;
    }
    private sealed class AmendmentRow
    {
        public long Id { get; set; }
        public int ClientTenantId { get; set; }
        public int? TaxRuleId { get; set; }
        public int? ActivatedTaxRuleId { get; set; }
        public string HsnSacScope { get; set; } = string.Empty;
        public string GstType { get; set; } = string.Empty;
        public decimal GstPercent { get; set; }
        public decimal CessPercent { get; set; }
        public decimal SourceTaxRate { get; set; }
        public decimal SourceCessRate { get; set; }
        public bool SourceTaxRuleExists { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public string NotificationNumber { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// Locks the per-outlet command row, or its absence, until the transaction ends, so two
    /// requests cannot both insert a command for the same outlet.
    /// </summary>
    private static async Task<CommandRow?> ReadCommandByAmendmentAsync(
        PosDbContext db, int tenant, int outlet, long amendment, CancellationToken ct)
        => await db.Database.SqlQuery<CommandRow>($"""
            SELECT CommandId,PayloadJson,PayloadHash,Status
            FROM dbo.GstProductRemapCommands WITH(UPDLOCK,HOLDLOCK)
            WHERE ClientTenantId={tenant} AND OutletId={outlet} AND AmendmentId={amendment}
            """).SingleOrDefaultAsync(ct);

    private static async Task<CommandRow?> ReadCommandByIdAsync(
        PosDbContext db, int tenant, int outlet, Guid commandId, CancellationToken ct)
        => await db.Database.SqlQuery<CommandRow>($"""
            SELECT CommandId,PayloadJson,PayloadHash,Status
            FROM dbo.GstProductRemapCommands WITH(UPDLOCK,HOLDLOCK)
            WHERE ClientTenantId={tenant} AND OutletId={outlet} AND CommandId={commandId}
            """).SingleOrDefaultAsync(ct);

    /// <summary>
    /// The CommandId column must match the id inside the JSON. The stored hash is returned as is,
    /// and callers compare it against recomputed hashes.
    /// </summary>
    private static GstProductRemapCommandDto ParseStoredCommand(CommandRow row)
    {
        var facts = JsonSerializer.Deserialize<GstProductRemapCommandFactsDto>(row.PayloadJson)
            ?? throw new InvalidOperationException("The retained GST product-remap command payload is invalid.");
        if (row.CommandId != facts.CommandId)
            throw new InvalidOperationException("The retained GST product-remap command identity is invalid.");
        return new GstProductRemapCommandDto { Command = facts, PayloadHash = row.PayloadHash };
    }

    /// <summary>
    /// Reads at most one receipt per command, with update locks held until commit, so concurrent
    /// applications of the same command serialize on this row.
    /// </summary>
    private static async Task<ApplicationRow?> ReadApplicationAsync(
        PosDbContext db, int tenant, int outlet, Guid commandId, CancellationToken ct)
        => await db.Database.SqlQuery<ApplicationRow>($"""
            SELECT Id,PayloadJson,PayloadHash,CommandHash
            FROM dbo.GstProductRemapApplications WITH(UPDLOCK,HOLDLOCK)
            WHERE ClientTenantId={tenant} AND OutletId={outlet} AND CommandId={commandId}
            """).SingleOrDefaultAsync(ct);
}
