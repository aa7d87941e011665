/*
 * Records an invoice captured at an outlet as a new server-side invoice and returns its generated
 * id. The snapshot's identity and scope are checked first, then its references and staff member.
 * The shift and, for returns, the original sale are resolved by number, and quantities and totals
 * are reconciled before the invoice, lines and payments are saved. Stock movements are saved next,
 * against the new invoice id. Retail allocations are applied to the saved lines, the number series
 * is advanced, and a matching coupon's redemption count is raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using POS.Shared.Enums;
using POS.Shared.Dtos;
using POS.Shared.Entities;
namespace POS.Infrastructure;
public sealed partial class OutletTransactionImporter
{
    public async Task<int> ImportAsync(int tenant, int outlet, Guid operationId,
        OutletInvoiceSnapshotDto snapshot, CancellationToken ct)
    {
        var invoice = OutletSnapshotScalars.Copy(snapshot.Invoice);
        // The customer is resolved before the scope check, so the check and later validation see
        // the resolved id rather than the snapshot's raw one.
        invoice.CustomerId = await ResolveCustomerAsync(snapshot.CustomerSyncId, invoice.CustomerId, tenant, ct);
        if (invoice.ClientTenantId != tenant || invoice.OutletId != outlet || invoice.PublicToken == Guid.Empty ||
            string.IsNullOrWhiteSpace(invoice.InvoiceNumber) || snapshot.Items.Count == 0)
            throw new InvalidOperationException("Invalid invoice identity or scope.");
        await ValidateReferencesAsync(tenant, outlet, invoice.CustomerId,
            snapshot.Items.Select(x => (x.ProductId, x.ProductVariantId)), ct);
        await ValidateStaffAsync(tenant, invoice.AssignedStaffUserId, ct);
        // An invoice with the same number or public token already in this tenant and outlet blocks
        // the import.
        if (await db.Invoices.AnyAsync(x => x.ClientTenantId == tenant && x.OutletId == outlet &&
            (x.InvoiceNumber == invoice.InvoiceNumber || x.PublicToken == invoice.PublicToken), ct))
            throw new InvalidOperationException("Invoice identity already exists outside this operation receipt.");
        // The id is reset so the database assigns a new key, and the invoice is tagged with the
        // operation that brought it in.
        invoice.Id = 0;
        invoice.SourceOperationId = operationId;
        // The shift is matched by its outlet-side number and is never taken from the snapshot's
        // own key; an unsynchronized shift makes the import fail.
        invoice.ShiftSessionId = await db.ShiftSessions.Where(x => x.ClientTenantId == tenant && x.OutletId == outlet &&
            x.ShiftNumber == snapshot.ShiftNumber).Select(x => (int?)x.Id).SingleOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("The invoice's original shift has not synchronized yet.");
        invoice.OriginalInvoiceId = null;
        // Only a non-return invoice with the recorded number may serve as the original of a
        // return.
        if (invoice.IsSalesReturn && !string.IsNullOrWhiteSpace(invoice.OriginalInvoiceNumber))
        {
            invoice.OriginalInvoiceId = await db.Invoices.Where(x => x.ClientTenantId == tenant && x.OutletId == outlet &&
                x.InvoiceNumber == invoice.OriginalInvoiceNumber && !x.IsSalesReturn).Select(x => (int?)x.Id)
                .SingleOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("The returned invoice has not synchronized yet.");
        }
        // This catches a snapshot that names an original invoice when no original could be
        // resolved, for example because the invoice is not flagged as a return or has a blank
        // original number.
        if (snapshot.Invoice.OriginalInvoiceId is not null && invoice.OriginalInvoiceId is null)
            throw new InvalidOperationException("The return is missing its original invoice document identity.");
        if (invoice.OriginalInvoiceId is not null)
        {
            var originalItems = await db.InvoiceItems.Where(x => x.InvoiceId == invoice.OriginalInvoiceId).ToListAsync(ct);
            // Earlier returns against the same original are counted so that repeated partial
            // returns cannot exceed what was sold. For example, 5 sold and 3 already returned
            // means a new return of 3 gives 6 > 5, which throws.
            var previousItems = await db.InvoiceItems.Where(x => x.Invoice.OriginalInvoiceId == invoice.OriginalInvoiceId &&
                x.Invoice.IsSalesReturn && x.Invoice.ClientTenantId == tenant && x.Invoice.OutletId == outlet).ToListAsync(ct);
            foreach (var group in snapshot.Items.GroupBy(x => (x.ProductId, x.ProductVariantId)))
            {
                var original = originalItems.Where(x => x.ProductId == group.Key.ProductId && x.ProductVariantId == group.Key.ProductVariantId)
                    .Sum(x => x.Quantity);
                var previous = previousItems.Where(x => x.ProductId == group.Key.ProductId && x.ProductVariantId == group.Key.ProductVariantId)
                    .Sum(x => x.Quantity);
                if (group.Sum(x => x.Quantity) + previous > original)
                    throw new InvalidOperationException("Recorded return quantity conflicts with the original invoice.");
            }
        }
        // This maps each snapshot line id to its fresh copy so allocations, which refer to
        // snapshot line ids, can find the saved line.
        var itemMap = new Dictionary<int, InvoiceItem>();
        foreach (var source in snapshot.Items)
        {
            if (source.Quantity <= 0 || source.UnitPrice < 0 || source.TaxAmount < 0)
                throw new InvalidOperationException("Invalid recorded invoice line.");
            var copy = OutletSnapshotScalars.Copy(source); copy.Id = 0; copy.InvoiceId = 0;
            invoice.Items.Add(copy); itemMap.Add(source.Id, copy);
        }
        // The grand total is the subtotal less the discount, floored at zero, plus tax. For
        // example, a subtotal of 100, a discount of 120 and tax of 5 require a grand total of 5.
        if (invoice.Tax != invoice.Items.Sum(x => x.TaxAmount) || invoice.SubTotal != invoice.Items.Sum(x => x.LineTotal) ||
            invoice.GrandTotal != Math.Max(0m, invoice.SubTotal - invoice.Discount) + invoice.Tax || invoice.GrandTotal < 0)
            throw new InvalidOperationException("Recorded invoice totals do not reconcile.");
        foreach (var source in snapshot.Payments)
        {
            var payment = OutletSnapshotScalars.Copy(source); ValidatePayment(payment); payment.Id = 0; payment.InvoiceId = 0;
            invoice.Payments.Add(payment);
        }
        // Partial payment is accepted; only overpayment is rejected.
        if (invoice.Payments.Sum(x => x.Amount) > invoice.GrandTotal)
            throw new InvalidOperationException("Recorded payments exceed the invoice total.");
        db.Invoices.Add(invoice);
        // Saving here assigns invoice.Id, which the stock movements below need as their reference
        // id.
        await db.SaveChangesAsync(ct);
        // For each product and variant, the total stock moved may not exceed the total quantity
        // invoiced.
        foreach (var group in snapshot.StockMovements.GroupBy(x => (x.ProductId, x.ProductVariantId)))
            if (group.Sum(x => x.Quantity) > snapshot.Items.Where(x => x.ProductId == group.Key.ProductId &&
                x.ProductVariantId == group.Key.ProductVariantId).Sum(x => x.Quantity))
                throw new InvalidOperationException("Recorded stock quantity exceeds the invoice quantity.");
        foreach (var source in snapshot.StockMovements)
        {
            // Each movement must also equal the quantity of some single line for the same product
            // and variant, and its type must follow the return flag.
            if (source.ClientTenantId != tenant || source.OutletId != outlet || source.ReferenceType != ReferenceType.Sale ||
                source.Quantity <= 0 || !snapshot.Items.Any(x => x.ProductId == source.ProductId &&
                x.ProductVariantId == source.ProductVariantId && x.Quantity == source.Quantity) ||
                source.MovementType != (invoice.IsSalesReturn ? StockMovementType.SalesReturn : StockMovementType.Sales))
                throw new InvalidOperationException("Stock movement does not match the recorded invoice.");
            var movement = OutletSnapshotScalars.Copy(source); movement.Id = 0; movement.ReferenceId = invoice.Id;
            db.StockMovements.Add(movement);
        }
        // Movements are saved before allocations are applied.
        await db.SaveChangesAsync(ct);
        // Allocations for a line must add up exactly to that line's quantity.
        foreach (var group in snapshot.Allocations.GroupBy(x => x.InvoiceItemId))
            if (!itemMap.TryGetValue(group.Key, out var line) || group.Sum(x => x.Quantity) != line.Quantity)
                throw new InvalidOperationException("Recorded retail allocations do not reconcile with the invoice line.");
        foreach (var allocation in snapshot.Allocations)
        {
            if (!itemMap.TryGetValue(allocation.InvoiceItemId, out var line))
                throw new InvalidOperationException("Retail allocation has no recorded invoice line.");
            await ApplyAllocationAsync(allocation, line, invoice, tenant, outlet, ct);
        }
        await AdvanceSeriesAsync(tenant, outlet, invoice.InvoiceNumber, false, ct);
        if (!string.IsNullOrWhiteSpace(invoice.CouponCode) && invoice.Discount > 0)
        {
            // The outlet id is wrapped in commas, and so is the list, so that outlet 7 matches
            // ",7," and does not match ",17,27,".
            var token = $",{outlet},";
            var coupon = await db.Set<DiscountCoupon>().Where(x => x.ClientTenantId == tenant && x.Code == invoice.CouponCode &&
                (x.OutletId == outlet || x.OutletId == null && x.OutletIdsCsv == "" ||
                ("," + x.OutletIdsCsv + ",").Contains(token)))
                .OrderByDescending(x => x.OutletId == outlet || ("," + x.OutletIdsCsv + ",").Contains(token))
                .FirstOrDefaultAsync(ct);
            if (coupon is not null) { coupon.RedeemedCount++; coupon.UpdatedAt = invoice.CreatedAt; }
        }
        return invoice.Id;
    }
}
