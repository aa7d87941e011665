/*
 * Builds two in-memory report tables from invoices, expenses and shift sessions that are already
 * loaded: a reconciliation per business day and outlet, and a commission summary per employee.
 * Both are static helpers that take plain lists and do all grouping and summing with LINQ. The
 * reconciliation first gathers every date and outlet pair seen in any input, then totals sales,
 * profit, expenses and shifts for each pair and derives a status. The commission summary groups
 * sales by assigned staff, credits return reversals back to the seller, then rounds and orders the
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Exceptions;
using POS.Shared.Utilities;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;

namespace POS.Application.Services
{
    public partial class InvoiceService : IInvoiceService
    {
        /// <summary>
        /// Returns one row per business date and outlet, newest date first and then by outlet id.
        /// The date range filters only the keys, so records in the input lists that fall outside it
        /// are never reached.
        /// </summary>
        private static List<DailyOutletReconciliationDto> BuildDailyReconciliation(
            List<Invoice> invoices,
            List<OperatingExpense> expenses,
            List<ShiftSession> shifts,
            DateTime fromDate,
            DateTime toDate)
        {
            // Invoice and shift times go through ToBusinessLocal before the date is taken, but
            // expense dates are used as stored. Outlet id 0 is a synthetic key for expenses with
            // no outlet. Invoices without an outlet add no key and never match a key later, so
            // they are left out of every row.
            var keys = invoices
                .Where(invoice => invoice.OutletId.HasValue)
                .Select(invoice => (Date: ToBusinessLocal(invoice.InvoiceDate).Date, OutletId: invoice.OutletId!.Value))
                .Concat(shifts.Select(shift => (Date: ToBusinessLocal(shift.OpenedAt).Date, OutletId: shift.OutletId)))
                .Concat(expenses.Where(expense => expense.OutletId.HasValue).Select(expense => (Date: expense.ExpenseDate.Date, OutletId: expense.OutletId!.Value)))
                .Concat(expenses.Where(expense => !expense.OutletId.HasValue).Select(expense => (Date: expense.ExpenseDate.Date, OutletId: 0)))
                .Where(key => key.Date >= fromDate.Date && key.Date <= toDate.Date)
                .Distinct()
                .OrderByDescending(key => key.Date)
                .ThenBy(key => key.OutletId)
                .ToList();

            var rows = new List<DailyOutletReconciliationDto>();
            foreach (var key in keys)
            {
                var scopedInvoices = invoices.Where(invoice =>
                    invoice.OutletId == key.OutletId &&
                    ToBusinessLocal(invoice.InvoiceDate).Date == key.Date).ToList();
                var sales = scopedInvoices.Where(invoice => !invoice.IsSalesReturn).ToList();
                var returns = scopedInvoices.Where(invoice => invoice.IsSalesReturn).ToList();
                // Cost of goods sold and gross profit come from line-level facts built from this
                // day's sales and returns, not from invoice totals.
                var profitFacts = BuildProfitLineFacts(sales, returns);
                // The 0 key takes only expenses that have no outlet, and real outlets take only
                // their own expenses. Shared overhead therefore gets its own row and is not spread
                // across outlets.
                var expenseTotal = expenses.Where(expense =>
                    (key.OutletId == 0 ? !expense.OutletId.HasValue : expense.OutletId == key.OutletId) &&
                    expense.ExpenseDate.Date == key.Date).Sum(expense => expense.Amount);
                var daysShifts = shifts.Where(shift =>
                    shift.OutletId == key.OutletId &&
                    ToBusinessLocal(shift.OpenedAt).Date == key.Date).ToList();
                var closedShifts = daysShifts.Where(shift => shift.ClosedAt.HasValue).ToList();
                var netSales = sales.Sum(invoice => invoice.GrandTotal) -
                    returns.Sum(invoice => invoice.GrandTotal);
                // Sales count both payments and receivable allocations, but returns subtract only
                // payments. For example, a 100 sale paid as 60 cash plus a 40 allocation, with a
                // 20 cash refund, gives 80.
                var collected = sales.Sum(invoice =>
                        invoice.Payments.Sum(payment => payment.Amount) +
                        invoice.ReceivableAllocations.Sum(a => a.Amount)) -
                    returns.Sum(invoice => invoice.Payments.Sum(payment => payment.Amount));
                // Same netting as above, limited to payments whose method is Cash.
                var cashSales = sales.Sum(invoice =>
                        invoice.Payments.Where(payment => payment.Method == PaymentMethod.Cash)
                            .Sum(payment => payment.Amount)) -
                    returns.Sum(invoice =>
                        invoice.Payments.Where(payment => payment.Method == PaymentMethod.Cash)
                            .Sum(payment => payment.Amount));
                var costOfGoodsSold = profitFacts.Sum(fact => fact.CostOfGoodsSold);
                var grossProfit = profitFacts.Sum(fact => fact.GrossProfit);
                var shiftRecordedSales = closedShifts.Sum(shift => shift.TotalSales);
                // With no closed shift the variance stays 0 instead of becoming minus the net
                // sales. For example, closed shifts recording 500 against net sales of 480 give
                // +20.
                var shiftSalesVariance = closedShifts.Count == 0
                    ? 0m
                    : shiftRecordedSales - netSales;
                var cashVariance = closedShifts.Sum(shift => shift.CashVariance);
                var hasOpenShift = daysShifts.Any(shift => !shift.ClosedAt.HasValue);
                // Counts as matched only with at least one closed shift, no open shift, and both
                // variances under one cent in absolute value.
                var matched = closedShifts.Count > 0 &&
                    !hasOpenShift &&
                    Math.Abs(shiftSalesVariance) < 0.01m &&
                    Math.Abs(cashVariance) < 0.01m;

                // The outlet name falls back from the first invoice's outlet, to the first shift's
                // outlet, to a generated label. Status checks run in order: shared overhead, then
                // open shift, then no closed shift, then matched or review.
                rows.Add(new DailyOutletReconciliationDto
                {
                    BusinessDate = key.Date,
                    OutletId = key.OutletId,
                    OutletName = key.OutletId == 0
                        ? "Business-wide shared overhead"
                        : scopedInvoices.FirstOrDefault()?.Outlet?.Name ??
                          daysShifts.FirstOrDefault()?.Outlet?.Name ??
                          $"Outlet #{key.OutletId}",
                    InvoiceCount = sales.Count,
                    ReturnCount = returns.Count,
                    NetSales = netSales,
                    Collected = collected,
                    CashSales = cashSales,
                    CostOfGoodsSold = costOfGoodsSold,
                    GrossProfit = grossProfit,
                    OperatingExpenses = expenseTotal,
                    NetProfit = grossProfit - expenseTotal,
                    ShiftCount = daysShifts.Count,
                    OpenShiftCount = daysShifts.Count(shift => !shift.ClosedAt.HasValue),
                    ShiftRecordedSales = shiftRecordedSales,
                    ShiftSalesVariance = shiftSalesVariance,
                    OpeningCash = closedShifts.Sum(shift => shift.OpeningCash),
                    ExpectedCash = closedShifts.Sum(shift => shift.ExpectedCash),
                    CountedCash = closedShifts.Sum(shift => shift.CountedCash),
                    CashVariance = cashVariance,
                    ReconciliationStatus = key.OutletId == 0
                        ? "Shared overhead"
                        : hasOpenShift
                            ? "Shift open"
                        : closedShifts.Count == 0
                            ? "No closed shift"
                            : matched
                                ? "Matched"
                                : "Review variance",
                });
            }

            return rows;
        }

        /// <summary>
        /// Gross commission is summed from sale line items. Reversals from return lines are then
        /// credited to the matching employee, and the net is gross minus reversal.
        /// </summary>
        private static List<EmployeeCommissionSummaryDto> BuildEmployeeCommissions(
            List<Invoice> saleInvoices,
            List<Invoice> returnInvoices)
        {
            // Keeps only invoices that have a staff id or a non-blank staff name. The group key
            // includes the role, so the same person recorded under two roles yields two rows.
            var summaries = saleInvoices
                .Where(invoice => invoice.AssignedStaffUserId.HasValue || !string.IsNullOrWhiteSpace(invoice.AssignedStaffName))
                .GroupBy(invoice => new
                {
                    invoice.AssignedStaffUserId,
                    Name = invoice.AssignedStaffName ?? invoice.AssignedTo,
                    invoice.AssignedRole,
                })
                .Select(group => new EmployeeCommissionSummaryDto
                {
                    StaffUserId = group.Key.AssignedStaffUserId,
                    EmployeeName = group.Key.Name,
                    EmployeeRole = group.Key.AssignedRole,
                    InvoiceCount = group.Count(),
                    UnitsSold = group.SelectMany(invoice => invoice.Items).Sum(item => item.Quantity),
                    EligibleSales = group.SelectMany(invoice => invoice.Items).Sum(item => item.CommissionEligibleAmount),
                    GrossCommission = group.SelectMany(invoice => invoice.Items).Sum(item => item.SalesCommissionAmount),
                })
                .ToList();

            foreach (var returned in returnInvoices)
            {
                // A return linked to an original invoice is charged to that invoice's staff.
                // Otherwise the return's own assignment is used.
                var beneficiaryId = returned.OriginalInvoice?.AssignedStaffUserId ?? returned.AssignedStaffUserId;
                var beneficiaryName = returned.OriginalInvoice?.AssignedStaffName ?? returned.AssignedStaffName ?? returned.AssignedTo;
                var reversal = returned.Items.Sum(item => item.SalesCommissionAmount);
                // Matches by id when one is known, otherwise by name ignoring case. If one
                // employee has several role rows, only the first found absorbs the reversal.
                var summary = summaries.FirstOrDefault(item =>
                    beneficiaryId.HasValue
                        ? item.StaffUserId == beneficiaryId
                        : string.Equals(item.EmployeeName, beneficiaryName, StringComparison.OrdinalIgnoreCase));
                // A row is created only for a positive reversal, so zero-commission returns for
                // staff with no sales add no empty rows.
                if (summary is null && reversal > 0)
                {
                    summary = new EmployeeCommissionSummaryDto
                    {
                        StaffUserId = beneficiaryId,
                        EmployeeName = beneficiaryName,
                        EmployeeRole = returned.OriginalInvoice?.AssignedRole ?? returned.AssignedRole,
                    };
                    summaries.Add(summary);
                }

                if (summary is not null)
                    summary.ReturnReversal += reversal;
            }

            // Rounding happens after all accumulation, and the net is taken from the already
            // rounded values. For example, gross 12.345 rounds to 12.34 under the default to-even
            // rounding, and a reversal of 2.00 gives a net of 10.34.
            foreach (var summary in summaries)
            {
                summary.EligibleSales = Math.Round(summary.EligibleSales, 2);
                summary.GrossCommission = Math.Round(summary.GrossCommission, 2);
                summary.ReturnReversal = Math.Round(summary.ReturnReversal, 2);
                summary.NetCommission = Math.Round(summary.GrossCommission - summary.ReturnReversal, 2);
            }

            // Highest net commission comes first. Ties are ordered by employee name.
            return summaries.OrderByDescending(item => item.NetCommission).ThenBy(item => item.EmployeeName).ToList();
        }
    }
}
