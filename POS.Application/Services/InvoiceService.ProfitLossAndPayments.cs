/*
 * Builds a profit-and-loss report for a date range and outlet, and records payments or refunds
 * against existing invoices. The report filters invoices to a business-date window and outlet,
 * splits sales from returns, and combines their line facts with repair revenue from the financial
 * account repository and with operating expenses. Collection runs through
 * OutletOperationTransaction: it takes locks, replays a repeated command by its hash, trims the
 * amount to the outstanding balance, saves, records an offline operation and reloads the invoice.
 * Helpers check return quantities and permissions, split tender lines against a cap, and turn a
 * named period into a date range.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using POS.Shared.Utilities;

namespace POS.Application.Services;

public partial class InvoiceService : IInvoiceService
{
    public async Task<ProfitLossReportDto> GetProfitLossReportAsync(
        SalesReportRequestDto request, CancellationToken cancellationToken = default)
    {
        var (fromDate, toDate, period) = ResolveReportRange(request);
        var fromUtc = BusinessDateStartUtc(fromDate);
        // The upper bound is the start of the day after toDate, compared with a strict less-than,
        // so all of toDate is included; for a toDate of 31 Mar the bound is the start of 1 Apr.
        var toExclusiveUtc = BusinessDateStartUtc(toDate.Date.AddDays(1));
        // Every invoice is loaded and filtered in memory; an OutletId that is null, zero or
        // negative passes the outlet filter for all outlets.
        var periodInvoices = (await _invoiceRepository.GetAllAsync(cancellationToken))
            .Where(invoice => invoice.InvoiceDate >= fromUtc && invoice.InvoiceDate < toExclusiveUtc)
            .Where(invoice => request.OutletId is not > 0 || invoice.OutletId == request.OutletId)
            .ToList();
        var saleInvoices = periodInvoices.Where(invoice => !invoice.IsSalesReturn).ToList();
        var returnInvoices = periodInvoices.Where(invoice => invoice.IsSalesReturn).ToList();
        // Net revenue and cost of goods sold come from the combined sale and return line facts,
        // while GrossSales, SalesReturns, Discounts and TaxCollected below are summed straight
        // from invoice totals.
        var lineFacts = BuildProfitLineFacts(saleInvoices, returnInvoices);
        var netRevenue = lineFacts.Sum(line => line.NetRevenue);
        var cogs = lineFacts.Sum(line => line.CostOfGoodsSold);
        // Repair revenue is read only when the user has a positive ClientTenantId, otherwise it is
        // zero; it carries no cost, so all of it flows into gross profit.
        var repairRevenue = _currentUser.ClientTenantId is > 0
            ? await _financialAccountRepository.GetAccountTurnoverAsync(
                _currentUser.ClientTenantId.Value, request.OutletId,
                "REPAIR_REVENUE", fromUtc, toExclusiveUtc, cancellationToken)
            : 0m;
        var combinedRevenue = netRevenue + repairRevenue;
        // For example, net revenue 1000, repair 200 and cost 600 give gross profit 600 and a gross
        // margin of 600*100/1200 = 50.
        var grossProfit = combinedRevenue - cogs;
        // Take asks for the repository's cap of 5000 rows, so operating expense totals cover up to
        // that many entries.
        var expenses = await _operatingExpenseRepository.GetAsync(new OperatingExpenseFilterDto
        {
            FromDate = fromDate.Date, ToDate = toDate.Date,
            OutletId = request.OutletId is > 0 ? request.OutletId : null, Take = 5000,
        }, cancellationToken);
        // Expense tax is totalled and reported separately, but only the pre-tax Amount is
        // subtracted from gross profit to reach net profit.
        var operatingExpenseTotal = expenses.Sum(expense => expense.Amount);
        var operatingExpenseTax = expenses.Sum(expense => expense.TaxAmount);
        var netProfit = grossProfit - operatingExpenseTotal;

        // Margins are zero when combined revenue is zero or negative, which avoids dividing by
        // zero. Line rows sort by gross profit, then net revenue. A Repair services category row
        // is always appended, even when repair revenue is zero, with a margin of 100 only when
        // that revenue is positive. Expense categories sort by pre-tax amount.
        var report = new ProfitLossReportDto
        {
            FromDate = fromDate.Date, ToDate = toDate.Date, Period = period,
            RangeLabel = fromDate.Date == toDate.Date ? fromDate.ToString("dd MMM yyyy") : $"{fromDate:dd MMM yyyy} - {toDate:dd MMM yyyy}",
            Summary = new()
            {
                GrossSales = saleInvoices.Sum(invoice => invoice.SubTotal),
                SalesReturns = returnInvoices.Sum(invoice => invoice.SubTotal),
                Discounts = saleInvoices.Sum(invoice => invoice.Discount), NetRevenue = netRevenue,
                RepairRevenue = repairRevenue,
                TaxCollected = saleInvoices.Sum(invoice => invoice.Tax),
                CostOfGoodsSold = cogs, GrossProfit = grossProfit,
                GrossMarginPercent = combinedRevenue <= 0 ? 0 : Math.Round(grossProfit * 100 / combinedRevenue, 2),
                OperatingExpenses = operatingExpenseTotal, OperatingExpenseTax = operatingExpenseTax,
                NetProfit = netProfit,
                NetMarginPercent = combinedRevenue <= 0 ? 0 : Math.Round(netProfit * 100 / combinedRevenue, 2),
                RefundedAmount = returnInvoices.SelectMany(invoice => invoice.Payments).Sum(payment => payment.Amount),
                InvoiceCount = saleInvoices.Count, ReturnCount = returnInvoices.Count,
            },
            Lines = lineFacts.OrderByDescending(line => line.GrossProfit).ThenByDescending(line => line.NetRevenue)
                .Select(line => new ProfitLossLineDto
                {
                    ProductName = line.ProductName, VariantName = line.VariantName,
                    SoldQuantity = line.SoldQuantity, ReturnedQuantity = line.ReturnedQuantity,
                    NetRevenue = line.NetRevenue,
                    CostOfGoodsSold = line.CostOfGoodsSold, GrossProfit = line.GrossProfit,
                    MarginPercent = line.MarginPercent,
                }).ToList(),
            Categories = lineFacts.GroupBy(line => line.CategoryName)
                .Select(group =>
                {
                    // Category margin is measured against the category's own net revenue. Null,
                    // empty and whitespace category keys form separate groups, each labelled
                    // Uncategorised.
                    var grouped = group.Sum(line => line.NetRevenue);
                    var costOfGoodsSold = group.Sum(line => line.CostOfGoodsSold);
                    var profit = grouped - costOfGoodsSold;
                    return new ProfitLossCategoryDto
                    {
                        CategoryName = string.IsNullOrWhiteSpace(group.Key) ? "Uncategorised" : group.Key,
                        NetRevenue = grouped, CostOfGoodsSold = costOfGoodsSold,
                        GrossProfit = profit,
                        MarginPercent = grouped <= 0 ? 0 : Math.Round(profit * 100 / grouped, 2),
                    };
                })
                .Append(new ProfitLossCategoryDto
                {
                    CategoryName = "Repair services", NetRevenue = repairRevenue,
                    CostOfGoodsSold = 0, GrossProfit = repairRevenue,
                    MarginPercent = repairRevenue > 0 ? 100 : 0,
                })
                .OrderByDescending(category => category.GrossProfit).ToList(),
            OperatingExpenses = expenses.GroupBy(expense => expense.Category)
                .Select(group => new ProfitLossExpenseCategoryDto
                {
                    Category = group.Key, Amount = group.Sum(expense => expense.Amount),
                    TaxAmount = group.Sum(expense => expense.TaxAmount),
                    TotalAmount = group.Sum(expense => expense.Amount + expense.TaxAmount),
                    Count = group.Count(),
                }).OrderByDescending(expense => expense.Amount).ToList(),
        };
        return report;
    }

    /// <summary>
    /// Runs the core creation logic through OutletOperationTransaction.RunAsync with the unit of
    /// work.
    /// </summary>
    public Task<InvoiceDetailDto> CreateAsync(
        CreateInvoiceDto request, CancellationToken cancellationToken = default) =>
        OutletOperationTransaction.RunAsync(_unitOfWork, () => CreateAsyncCore(request, cancellationToken), cancellationToken);

    /// <summary>
    /// Same wrapping as CreateAsync, so the collection core runs inside the outlet operation
    /// transaction.
    /// </summary>
    public Task<InvoiceDetailDto> CollectPaymentAsync(
        int invoiceId, CollectInvoicePaymentDto request,
        CancellationToken cancellationToken = default) =>
        OutletOperationTransaction.RunAsync(_unitOfWork, () => CollectPaymentAsyncCore(invoiceId, request, cancellationToken), cancellationToken);

    private async Task<InvoiceDetailDto> CollectPaymentAsyncCore(
        int invoiceId, CollectInvoicePaymentDto request,
        CancellationToken cancellationToken = default)
    {
        // Both locks are requested before any validation or read of the invoice, so the balance
        // computed below is read after they are held.
        await _invoiceRepository.LockCollectionAsync(invoiceId, cancellationToken);
        // The hash covers the invoice id and the whole request, so reusing a CommandId with
        // different content can be detected by Verify on replay.
        var commandHash = BillingCommandIdentity.Hash(request.CommandId,
            new { InvoiceId = invoiceId, request });
        await _invoiceRepository.LockClientCommandAsync(request.CommandId, cancellationToken);
        if (request.Amount <= 0)
        {
            throw new BusinessRuleException("Settlement amount must be greater than zero.");
        }
        // Credit and any other method outside Cash, Card and UPI are refused here.
        if (!IsCollectedTender(request.Method))
        {
            throw new BusinessRuleException("Collect an outstanding invoice using Cash, Card, or UPI. Credit is the unpaid receivable balance, not a collection method.");
        }

        var invoice = await _invoiceRepository.GetByIdAsync(invoiceId, cancellationToken)
            ?? throw new BusinessRuleException("Invoice was not found.");
        // Users who are not super admins must have the invoice's outlet among their OutletIds; a
        // null OutletId is checked as 0.
        if (!_currentUser.IsSuperAdmin && !_currentUser.OutletIds.Contains(invoice.OutletId.GetValueOrDefault()))
        {
            throw new UnauthorizedAccessException("You do not have access to this invoice's outlet.");
        }
        // A payment already carrying this CommandId means a repeat: the stored hash is checked
        // against the new one and the current invoice is returned without adding anything.
        // SingleOrDefault throws if more than one payment has the id.
        var replay = invoice.Payments.SingleOrDefault(x => x.ClientCommandId == request.CommandId);
        if (replay is not null)
        {
            BillingCommandIdentity.Verify(replay.ClientCommandHash, commandHash);
            return invoice.ToDetailDto();
        }
        // Sale invoices also count receivable amounts allocated to them; returns count payments
        // only. For GrandTotal 500, payments 200 and allocations 100, required is 200.
        var settledPayment = invoice.Payments.Sum(payment => payment.Amount);
        var allocatedCollection = invoice.IsSalesReturn
            ? 0
            : await _invoiceRepository.GetAllocatedReceivableAsync(invoiceId, cancellationToken);
        var existingSettlement = settledPayment + allocatedCollection;
        var required = Math.Max(0, invoice.GrandTotal - existingSettlement);
        if (required <= 0)
        {
            throw new BusinessRuleException(invoice.IsSalesReturn
                ? "Refund is already fully settled."
                : "Invoice is already fully paid.");
        }
        // An overpayment is trimmed: a request of 250 against 200 required records 200, and the
        // status becomes Paid.
        var amount = Math.Min(request.Amount, required);
        var collectedPayment = new Payment
        {
            ClientCommandId = request.CommandId,
            ClientCommandHash = commandHash,
            Amount = amount,
            Method = request.Method,
            ReferenceNumber = string.IsNullOrWhiteSpace(request.ReferenceNumber)
                ? null : request.ReferenceNumber.Trim(),
            PaymentDate = DateTime.UtcNow
        };
        invoice.Payments.Add(collectedPayment);

        var projectedSettlement = existingSettlement + amount;
        // Status is based on the running total including this payment, not on this payment alone.
        invoice.PaymentStatus = projectedSettlement <= 0
            ? PaymentStatus.Credit
            : projectedSettlement < invoice.GrandTotal
                ? PaymentStatus.Partial
                : PaymentStatus.Paid;

        // For returns, RefundAmount holds the cumulative settled total rather than this single
        // payment, and a blank reference keeps the earlier refund reference.
        if (invoice.IsSalesReturn)
        {
            invoice.RefundAmount = projectedSettlement;
            invoice.RefundMethod = request.Method;
            invoice.RefundReferenceNumber = string.IsNullOrWhiteSpace(request.ReferenceNumber)
                ? invoice.RefundReferenceNumber : request.ReferenceNumber.Trim();
            invoice.RefundStatus = SettlementStatus(projectedSettlement, invoice.GrandTotal, "Refunded");
        }
        // Changes are saved before the offline operation is recorded, and the snapshot holds a
        // copy of the new payment's scalar values.
        _invoiceRepository.Update(invoice);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await _offlineOperationRecorder.RecordAsync("Payment", "Collect", invoice.InvoiceNumber, new OutletPaymentSnapshotDto
        {
            OutletId = invoice.OutletId.GetValueOrDefault(),
            InvoiceNumber = invoice.InvoiceNumber,
            InvoicePublicToken = invoice.PublicToken,
            Payment = OutletSnapshotScalars.Copy(collectedPayment)
        }, cancellationToken);
        // The invoice is reloaded so the returned detail reflects the stored state, and the call
        // fails if it cannot be found.
        var updated = await _invoiceRepository.GetByIdAsync(invoice.Id, cancellationToken)
            ?? throw new BusinessRuleException("Invoice was not saved correctly.");
        return updated.ToDetailDto();
    }

    /// <summary>
    /// Quantities are summed across every original line matching both product and variant id. With
    /// 5 sold and 2 already returned, 3 remain, so a request for 4 fails with "can return only 3".
    /// A negative remainder is shown as 0.
    /// </summary>
    private static void ValidateReturnQuantity(
        Invoice originalInvoice, List<Invoice> previousReturns,
        CreateInvoiceItemDto item, string itemName)
    {
        var originalQuantity = originalInvoice.Items
            .Where(line => line.ProductId == item.ProductId &&
                line.ProductVariantId == item.ProductVariantId)
            .Sum(line => line.Quantity);
        if (originalQuantity <= 0)
        {
            throw new BusinessRuleException($"{itemName} was not found on the original invoice.");
        }

        var alreadyReturned = previousReturns
            .SelectMany(invoice => invoice.Items)
            .Where(line => line.ProductId == item.ProductId &&
                line.ProductVariantId == item.ProductVariantId)
            .Sum(line => line.Quantity);
        var available = originalQuantity - alreadyReturned;
        if (item.Quantity > available)
        {
            throw new BusinessRuleException(
                $"{itemName} can return only {Math.Max(0, available)} more unit(s).");
        }
    }

    /// <summary>
    /// Super admins and users whose role code is OWNER, in any letter case, pass without the
    /// specific permission code.
    /// </summary>
    private void RequirePermission(string code, string message)
    {
        if (!_currentUser.IsSuperAdmin &&
            !string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) &&
            !_currentUser.HasPermission(code))
        {
            throw new UnauthorizedAccessException(message);
        }
    }

    /// <summary>
    /// Positive Cash, Card or UPI entries are taken in order, each trimmed to the capacity left,
    /// stopping once the cap is used up; other entries are dropped. With a cap of 100, entries of
    /// 60 cash and 70 card give 60 cash and 40 card. Only when no line results does the fallback
    /// add one line of min(fallbackAmount, maxAmount), with no reference number.
    /// </summary>
    private static List<Payment> BuildPaymentLines(
        IEnumerable<CreateInvoicePaymentDto> requestedPayments, decimal fallbackAmount,
        PaymentMethod fallbackMethod,
        decimal maxAmount, DateTime operationTimeUtc)
    {
        var capacity = Math.Max(0, maxAmount);
        var lines = new List<Payment>();
        var submitted = requestedPayments.Where(payment => payment.Amount > 0 &&
            IsCollectedTender(payment.Method));
        foreach (var payment in submitted)
        {
            if (capacity <= 0) break;
            var amount = Math.Min(payment.Amount, capacity);
            lines.Add(new Payment
            {
                Amount = amount,
                Method = payment.Method,
                ReferenceNumber = string.IsNullOrWhiteSpace(payment.ReferenceNumber) ? null : payment.ReferenceNumber.Trim(),
                PaymentDate = operationTimeUtc
            });
            capacity -= amount;
        }
        if (lines.Count == 0 && fallbackAmount > 0 &&
            maxAmount > 0 && IsCollectedTender(fallbackMethod))
        {
            lines.Add(new Payment
            {
                Amount = Math.Min(fallbackAmount, maxAmount),
                Method = fallbackMethod,
                PaymentDate = operationTimeUtc
            });
        }
        return lines;
    }

    /// <summary>
    /// Only these three methods count as money actually received; Credit means an unpaid balance.
    /// </summary>
    private static bool IsCollectedTender(PaymentMethod method) => method is
        PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.UPI;

    /// <summary>
    /// With a grand total of 500, a settled amount of 0 gives Pending, 300 gives Partial and 500 or
    /// more gives the completed label.
    /// </summary>
    private static string SettlementStatus(decimal settledAmount, decimal grandTotal,
        string completedLabel) => settledAmount <= 0
            ? "Pending"
            : settledAmount < grandTotal
                ? "Partial"
                : completedLabel;

    /// <summary>
    /// Uses the local DateTime.Today. The period is trimmed and matched case-insensitively; blank
    /// or unrecognised values mean Today. A quarter starts at ((month - 1) / 3) * 3 + 1, so August
    /// gives 1 July. Custom defaults to 30 days before today through today when dates are missing.
    /// </summary>
    private static (DateTime FromDate, DateTime ToDate, string Period) ResolveReportRange(
        SalesReportRequestDto request)
    {
        var today = DateTime.Today;
        return (string.IsNullOrWhiteSpace(request.Period) ? "Today" : request.Period.Trim()).ToLowerInvariant() switch
        {
            "month" or "monthly" => (new DateTime(today.Year, today.Month, 1), today, "Month"),
            "quarter" or "quarterly" => (new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), today, "Quarter"),
            "year" or "annually" or "annual" => (new DateTime(today.Year, 1, 1), today, "Year"),
            "custom" => (
                request.FromDate?.Date ?? today.AddDays(-30),
                request.ToDate?.Date ?? today,
                "Custom"),
            _ => (today, today, "Today"),
        };
    }

}
