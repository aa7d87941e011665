/*
 * Returns serial and batch traceability rows from one raw SQL union, gated by the SERIAL_IMEI and
 * BATCH_EXPIRY features of the caller's client tenant. The action checks those features first. It
 * then runs the query, filtered by search text, outlet and mode. Finally it blanks warranty and
 * expiry dates for users without the matching permission, and drops rows whose tracking feature is
 * off.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Authorize(Policy = "permission:retail.traceability.view")]
[Route("api/retail-inventory")]
public sealed class RetailInventoryController(PosDbContext dbContext, ICurrentUserContext currentUser, ITenantFeatureRepository tenantFeatures) : ControllerBase
{
    [HttpGet("trace")]
    public async Task<ActionResult<List<RetailTraceItemDto>>> Trace([FromQuery] string? search, [FromQuery] int? outletId, [FromQuery] string? mode, CancellationToken cancellationToken)
    {
        // Both flags are read up front because they gate the request, and they are reused after
        // the query to strip rows.
        var serialEnabled = await tenantFeatures.IsEnabledAsync(currentUser.ClientTenantId, "SERIAL_IMEI", cancellationToken);
        var batchEnabled = await tenantFeatures.IsEnabledAsync(currentUser.ClientTenantId, "BATCH_EXPIRY", cancellationToken);
        // The request is forbidden when neither feature is on, or when the requested mode names a
        // disabled feature. Mode matching here ignores case.
        if (!serialEnabled && !batchEnabled)
            return Forbid();
        if (string.Equals(mode, "Serial", StringComparison.OrdinalIgnoreCase) && !serialEnabled)
            return Forbid();
        if (string.Equals(mode, "Batch", StringComparison.OrdinalIgnoreCase) && !batchEnabled)
            return Forbid();
        // The trimmed search is wrapped in % wildcards. A null or empty search gives "%%", which
        // the SQL's @p0=N'%%' test treats as no filter.
        var pattern = "%" + (search?.Trim() ?? string.Empty) + "%";
        // The first SELECT's aliases name the columns for the whole UNION ALL, so they must match
        // the RetailTraceItemDto properties. Serial rows always have quantity 1. A batch row's
        // quantity is Quantity minus ReservedQuantity. Its status is Expired if ExpiresAt is
        // before today's UTC date, else Depleted when that remainder is zero or less (for example
        // 10 − 10 = 0), else Available. ORDER BY sorts the combined result.
        const string sql = """
SELECT s.Id,N'Serial' TrackingMode,s.OutletId,o.Name OutletName,s.ProductId,s.ProductVariantId,p.Name ProductName,ISNULL(v.Name,N'') VariantName,s.SerialNumber TraceNumber,s.Status,1 Quantity,CAST(NULL AS datetime2) ExpiryDate,s.WarrantyEndsAt,ISNULL(i.InvoiceNumber,N'') InvoiceNumber FROM dbo.ProductSerialItems s JOIN dbo.Products p ON p.Id=s.ProductId JOIN dbo.Outlets o ON o.Id=s.OutletId LEFT JOIN dbo.ProductVariants v ON v.Id=s.ProductVariantId LEFT JOIN dbo.InvoiceItems ii ON ii.Id=s.SoldInvoiceItemId LEFT JOIN dbo.Invoices i ON i.Id=ii.InvoiceId WHERE (@p0=N'%%' OR s.SerialNumber LIKE @p0 OR p.Name LIKE @p0) AND (@p1 IS NULL OR s.OutletId=@p1) AND (@p2=N'' OR @p2=N'Serial')
UNION ALL
SELECT b.Id,N'Batch',b.OutletId,o.Name,b.ProductId,b.ProductVariantId,p.Name,ISNULL(v.Name,N''),b.BatchNumber,CASE WHEN b.ExpiresAt<CONVERT(date,SYSUTCDATETIME()) THEN N'Expired' WHEN b.Quantity-b.ReservedQuantity<=0 THEN N'Depleted' ELSE N'Available' END,b.Quantity-b.ReservedQuantity,CAST(b.ExpiresAt AS datetime2),CAST(NULL AS datetime2),N'' FROM dbo.ProductBatches b JOIN dbo.Products p ON p.Id=b.ProductId JOIN dbo.Outlets o ON o.Id=b.OutletId LEFT JOIN dbo.ProductVariants v ON v.Id=b.ProductVariantId WHERE (@p0=N'%%' OR b.BatchNumber LIKE @p0 OR p.Name LIKE @p0) AND (@p1 IS NULL OR b.OutletId=@p1) AND (@p2=N'' OR @p2=N'Batch')
ORDER BY ProductName,TraceNumber
""";
        // Values bind by position to @p0, @p1 and @p2. A null outletId becomes DBNull, so @p1 IS
        // NULL turns the outlet filter off. A null mode becomes an empty string, so both halves of
        // the union return rows.
        var rows = await dbContext.Database
            .SqlQueryRaw<RetailTraceItemDto>(sql, pattern, outletId ?? (object)DBNull.Value!, mode ?? string.Empty)
           .ToListAsync(cancellationToken);
        // Super admins and users with the OWNER role keep all dates. Any other user loses each
        // kind of date that their permissions do not cover.
        if (!currentUser.IsSuperAdmin && !currentUser.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase))
        {
            if (!currentUser.HasPermission("retail.warranty.view"))
                foreach (var row in rows)
                    row.WarrantyEndsAt = null;
            if (!currentUser.HasPermission("retail.expiry.view"))
                foreach (var row in rows)
                    row.ExpiryDate = null;
        }
        // This step is needed because an empty mode queries both tables even when one of the
        // features is off.
        if (!serialEnabled)
            rows.RemoveAll(row => row.TrackingMode == "Serial");
        if (!batchEnabled)
            rows.RemoveAll(row => row.TrackingMode == "Batch");
        return Ok(rows);
    }
}
