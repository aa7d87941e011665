/*
 * Both methods turn the serial numbers into a JSON array and pass every argument as a parameter of
 * a stored procedure. The SQL runs as soon as the task is awaited, not at SaveChanges, so tracked
 * changes still pending in the context are not flushed by these calls.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Repositories;

/// <summary>
/// Runs the retail traceability procedures inside the caller's context, so the stock receipt or
/// invoice allocation commits or rolls back with the business write around it.
/// </summary>
public class RetailInventoryRepository : IRetailInventoryRepository
{
    private readonly PosDbContext _dbContext;

    public RetailInventoryRepository(PosDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task ReceiveAsync(int? tenantId, int outletId, int productId, int? variantId, string trackingMode, int quantity, string? batchNumber, DateTime? expiryDate, decimal unitCost, IReadOnlyCollection<string> serialNumbers, CancellationToken cancellationToken = default)
    {
        // An empty collection becomes "[]" and a null one becomes "null", so the procedure
        // receives text in both cases.
        var serialJson = JsonSerializer.Serialize(serialNumbers);
        // Each interpolated hole becomes a database parameter rather than spliced text, so null
        // tenant, variant, batch or expiry values arrive as SQL NULL.
        return _dbContext.Database.ExecuteSqlInterpolatedAsync(
            $"EXEC dbo.usp_Retail_ReceiveStock @ClientTenantId={tenantId}, @OutletId={outletId}, @ProductId={productId}, @ProductVariantId={variantId}, @TrackingMode={trackingMode}, @Quantity={quantity}, @BatchNumber={batchNumber}, @ExpiryDate={expiryDate}, @UnitCost={unitCost}, @SerialJson={serialJson}",
            cancellationToken);
    }

    public Task AllocateAsync(int? tenantId, int outletId, int invoiceItemId, int? originalInvoiceId, int productId, int? variantId, string trackingMode, int quantity, bool isReturn, int warrantyMonths, IReadOnlyCollection<string> serialNumbers, CancellationToken cancellationToken = default)
    {
        var serialJson = JsonSerializer.Serialize(serialNumbers);
        // The affected-row count is returned to the caller only as a plain Task, so it cannot be
        // read.
        return _dbContext.Database.ExecuteSqlInterpolatedAsync(
            $"EXEC dbo.usp_Retail_AllocateInvoiceLine @ClientTenantId={tenantId}, @OutletId={outletId}, @InvoiceItemId={invoiceItemId}, @OriginalInvoiceId={originalInvoiceId}, @ProductId={productId}, @ProductVariantId={variantId}, @TrackingMode={trackingMode}, @Quantity={quantity}, @IsReturn={isReturn}, @WarrantyMonths={warrantyMonths}, @SerialJson={serialJson}",
            cancellationToken);
    }
}
