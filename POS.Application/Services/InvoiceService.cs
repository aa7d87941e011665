/*
 * Serves invoice operations: pricing a counter checkout before it is saved, listing invoices
 * overall or for one shift, loading one invoice's detail, and building a sales report for a date
 * range. The checkout quote validates the request, loads a context, enforces the table and
 * sale-mode rule, and prices the items. If no line prices, it prices again with substitute items.
 * The report loads all invoices and filters them in memory to a half-open UTC window. It then
 * splits them into sales and returns, adds operating expenses and shifts, and passes these sets to
 * the breakdown builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services
{
    public partial class InvoiceService : IInvoiceService
    {
        /// <summary>
        /// The collaborators are set once by the constructor and are read-only after that, so every
        /// method of this partial class shares the same instances.
        /// </summary>
        private readonly IInvoiceRepository _invoiceRepository;
        private readonly IOwnerAdminRepository _ownerAdminRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IProductRepository _productRepository;
        private readonly IStockMovementRepository _stockMovementRepository;
        private readonly IRetailInventoryRepository _retailInventoryRepository;
        private readonly ITenantFeatureRepository _tenantFeatureRepository;
        private readonly IShiftRepository _shiftRepository;
        private readonly IShiftService _shiftService;
        private readonly IOperatingExpenseRepository _operatingExpenseRepository;
        private readonly IFinancialAccountRepository _financialAccountRepository;
        private readonly IGstComplianceRepository _gstComplianceRepository;
        private readonly ICurrentUserContext _currentUser;
        private readonly IOfflineOperationRecorder _offlineOperationRecorder;
        private readonly IOutletReplayContext _replayContext;
        private readonly IUnitOfWork _unitOfWork;

        public InvoiceService(
            IInvoiceRepository invoiceRepository,
            IOwnerAdminRepository ownerAdminRepository,
            ICustomerRepository customerRepository,
            IProductRepository productRepository,
            IStockMovementRepository stockMovementRepository,
            IRetailInventoryRepository retailInventoryRepository,
            ITenantFeatureRepository tenantFeatureRepository,
            IShiftRepository shiftRepository,
            IShiftService shiftService,
            IOperatingExpenseRepository operatingExpenseRepository,
            IFinancialAccountRepository financialAccountRepository,
            IGstComplianceRepository gstComplianceRepository,
            ICurrentUserContext currentUser,
            IOfflineOperationRecorder offlineOperationRecorder,
            IOutletReplayContext replayContext,
            IUnitOfWork unitOfWork)
        {
            _invoiceRepository = invoiceRepository;
            _ownerAdminRepository = ownerAdminRepository;
            _customerRepository = customerRepository;
            _productRepository = productRepository;
            _stockMovementRepository = stockMovementRepository;
            _retailInventoryRepository = retailInventoryRepository;
            _tenantFeatureRepository = tenantFeatureRepository;
            _shiftRepository = shiftRepository;
            _shiftService = shiftService;
            _operatingExpenseRepository = operatingExpenseRepository;
            _financialAccountRepository = financialAccountRepository;
            _gstComplianceRepository = gstComplianceRepository;
            _currentUser = currentUser;
            _offlineOperationRecorder = offlineOperationRecorder;
            _replayContext = replayContext;
            _unitOfWork = unitOfWork;
        }

        public async Task<CounterCheckoutQuote> QuoteCounterCheckoutAsync(
            CounterCheckoutQuoteRequest request,
            CancellationToken cancellationToken = default)
        {
            // A null request, a null item list and an empty item list all get the same message,
            // and none of them reaches any repository.
            if (request == null ||
                request.Items == null ||
                request.Items.Count == 0)
            {
                throw new BusinessRuleException(
                    "Add at least one item before checkout.");
            }

            // Zero and negative outlet ids are rejected here, before the context is loaded with
            // that id.
            if (request.OutletId <= 0)
            {
                throw new BusinessRuleException(
                    "Select an outlet before checkout.");
            }

            var context =
                await LoadCounterCheckoutContextAsync(request, cancellationToken);

            // The pattern `is <= 0` does not match null. A missing DiningTableId leaves the loaded
            // TableId unchanged; only an explicit 0 or negative value clears it.
            if (request.DiningTableId is <= 0)
            {
                context.TableId = null;
            }

            // Whether the user follows restaurant rules is passed both to the sale-mode normalizer
            // and to the fallback item builder, so both use the same setting.
            var restaurantMode = _currentUser.ShouldUseRestaurantRules();
            var requestedMode = NormalizeCounterSaleMode(request.SaleMode, restaurantMode);

            // A positive table with any normalized mode other than "RESTAURANT" is refused. A null
            // or cleared table passes whatever the mode is.
            if (context.TableId is > 0 && requestedMode != "RESTAURANT")
            {
                throw new BusinessRuleException(
                    "Attach a completed checkout to a restaurant table after switching back to Restaurant mode.");
            }

            var quote =
                await BuildCheckoutQuoteAsync(request, context, cancellationToken);

            // A first pass that prices at least one line is returned as it is, and no substitute
            // items are built.
            if (quote.Items.Count > 0)
            {
                return quote;
            }

            // The fallback rebuilds the request with substitute items, copying every other field.
            // The same context is reused; the coupon is priced on the substitute lines.
            var fallback =
                CounterCheckoutItemResolver.BuildUnresolvedFallbackItems(
                    request.Items,
                    restaurantMode);

            // When no substitute items can be built, the empty first quote is returned instead of
            // an error.
            if (fallback.Count == 0)
            {
                return quote;
            }

            var fallbackRequest = new CounterCheckoutQuoteRequest
            {
                Items = fallback,
                OutletId = request.OutletId,
                DiningTableId = request.DiningTableId,
                CustomerId = request.CustomerId,
                DiscountType = request.DiscountType,
                DiscountValue = request.DiscountValue,
                CouponCode = request.CouponCode,
                SaleMode = request.SaleMode,
                TicketLabel = request.TicketLabel
            };

            // The second result is returned even if it also has no lines, so a quote can come back
            // with no items.
            return await BuildCheckoutQuoteAsync(fallbackRequest, context, cancellationToken);
        }

        /// <summary>
        /// Maps every stored invoice to a list DTO and applies no filter by outlet, date or type.
        /// </summary>
        public async Task<List<InvoiceListDto>> GetAllAsync(
            CancellationToken cancellationToken = default)
        {
            return (await _invoiceRepository.GetAllAsync(cancellationToken))
                .Select(x => x.ToListDto())
                .ToList();
        }

        public async Task<List<InvoiceListDto>> GetByShiftAsync(
            int shiftId,
            CancellationToken cancellationToken = default)
        {
            // An unknown shift id throws instead of returning an empty list. This differs from
            // GetByIdAsync, which returns null.
            var session =
                await _shiftRepository.GetByIdAsync(shiftId, cancellationToken) ??
                throw new BusinessRuleException("Shift not found.");

            // An open shift has no ClosedAt, so the window ends at the current UTC time. The shift
            // id and outlet go to the repository together with the window.
            var invoices = await _shiftRepository.GetInvoicesAsync(
                session.Id,
                session.OutletId,
                session.OpenedAt,
                session.ClosedAt ?? DateTime.UtcNow,
                cancellationToken);

            return invoices.Select(x => x.ToListDto()).ToList();
        }

        public async Task<InvoiceDetailDto?> GetByIdAsync(
            int id,
            CancellationToken cancellationToken = default)
        {
            var invoice = await _invoiceRepository.GetByIdAsync(id, cancellationToken);

            // A missing invoice gives null rather than an exception.
            return invoice?.ToDetailDto();
        }

        public async Task<SalesReportDto> GetSalesReportAsync(
            SalesReportRequestDto request,
            CancellationToken cancellationToken = default)
        {
            var (fromDate, toDate, period) = ResolveReportRange(request);
            // Each boundary is the UTC start of a business date, and the end is the start of the
            // day after toDate. The window is half-open. For example, 1 Mar to 3 Mar covers from
            // the start of 1 Mar up to, but not including, the start of 4 Mar.
            var fromUtc = BusinessDateStartUtc(fromDate);
            var toExclusiveUtc = BusinessDateStartUtc(toDate.Date.AddDays(1));

            // Every invoice is loaded, and the date and outlet filters then run in memory over the
            // full set.
            var allInvoices =
                await _invoiceRepository.GetAllAsync(cancellationToken);

            var invoices = allInvoices
                .Where(invoice => invoice.InvoiceDate >= fromUtc &&
                                  invoice.InvoiceDate < toExclusiveUtc)
                .Where(invoice =>
                    !request.OutletId.HasValue ||
                    request.OutletId.Value <= 0 ||
                    invoice.OutletId == request.OutletId.Value)
                .ToList();

            // Sales and returns are kept apart so that return amounts never add to or subtract
            // from sales totals.
            var saleInvoices = invoices
                .Where(invoice => !invoice.IsSalesReturn)
                .ToList();

            var returnInvoices = invoices
                .Where(invoice => invoice.IsSalesReturn)
                .ToList();

            // Money collected counts the payments on sale invoices plus the receivable allocations
            // applied to them. Payments on return invoices are counted separately as refunds.
            var paidAmount = saleInvoices
                    .SelectMany(invoice => invoice.Payments)
                    .Sum(payment => payment.Amount) +
                saleInvoices
                    .SelectMany(invoice => invoice.ReceivableAllocations)
                    .Sum(x => x.Amount);
            var refundedAmount = returnInvoices
                .SelectMany(invoice => invoice.Payments)
                .Sum(payment => payment.Amount);
            var grandTotal = saleInvoices.Sum(invoice => invoice.GrandTotal);
            var billDiscount = saleInvoices.Sum(invoice => invoice.Discount);
            // Expenses are filtered by calendar date with an inclusive end, not by the UTC window.
            // A null or non-positive outlet becomes null here, and at most 5000 expenses are read.
            var operatingExpenses = await _operatingExpenseRepository.GetAsync(
                new OperatingExpenseFilterDto
                {
                    FromDate = fromDate.Date,
                    ToDate = toDate.Date,
                    OutletId = request.OutletId.HasValue && request.OutletId.Value > 0
                        ? request.OutletId
                        : null,
                    Take = 5000
                },
                cancellationToken);
            var operatingExpenseAmount =
                operatingExpenses.Sum(expense => expense.Amount);
            var operatingExpenseTax =
                operatingExpenses.Sum(expense => expense.TaxAmount);

            // The exclusive end minus one tick gives an inclusive upper bound. request.OutletId is
            // passed unchanged, without the non-positive-to-null step applied to expenses.
            var shifts = await _shiftRepository.GetForPeriodAsync(
                request.OutletId,
                fromUtc,
                toExclusiveUtc.AddTicks(-1),
                cancellationToken
            );

            // Invoice discounts are split by coupon code: a blank or whitespace code counts as
            // manual. NetSalesBeforeTax and CreditDue are clamped per invoice. For example, one
            // invoice of 100 with 60 paid adds 40, and an invoice of 100 with 120 paid adds 0, not
            // -20. AverageBill is 0 when there are no sales, avoiding division by zero. Otherwise
            // it is rounded, so 250 over 3 bills gives 83.33.
            var summary = new SalesReportSummaryDto
            {
                InvoiceCount = saleInvoices.Count,
                ReturnCount = returnInvoices.Count,
                QuantitySold = saleInvoices
                    .SelectMany(invoice => invoice.Items)
                    .Sum(item => item.Quantity),
                QuantityReturned = returnInvoices
                    .SelectMany(invoice => invoice.Items)
                    .Sum(item => item.Quantity),
                GrossSales = saleInvoices.Sum(invoice => invoice.SubTotal),
                LineDiscount = saleInvoices
                    .SelectMany(invoice => invoice.Items)
                    .Sum(item => item.Discount),
                BillDiscount = billDiscount,
                ManualDiscount = saleInvoices
                    .Where(invoice => string.IsNullOrWhiteSpace(invoice.CouponCode))
                    .Sum(invoice => invoice.Discount),
                CouponDiscount = saleInvoices
                    .Where(invoice => !string.IsNullOrWhiteSpace(invoice.CouponCode))
                    .Sum(invoice => invoice.Discount),
                NetSalesBeforeTax = saleInvoices
                    .Sum(invoice => decimal.Max(0, invoice.SubTotal - invoice.Discount)),
                Tax = saleInvoices.Sum(invoice => invoice.Tax),
                GrandTotal = grandTotal,
                PaidAmount = paidAmount,
                CreditDue = saleInvoices
                    .Sum(invoice => decimal.Max(
                        0,
                        invoice.GrandTotal -
                        invoice.Payments.Sum(payment => payment.Amount) -
                        invoice.ReceivableAllocations.Sum(x => x.Amount))),
                ReturnAmount = returnInvoices.Sum(invoice => invoice.GrandTotal),
                RefundedAmount = refundedAmount,
                OperatingExpenses = operatingExpenseAmount,
                OperatingExpenseTax = operatingExpenseTax,
                NetSalesAfterOperatingExpenses =
                    grandTotal - operatingExpenseAmount,
                AverageBill = saleInvoices.Count == 0
                    ? 0
                    : decimal.Round(grandTotal / saleInvoices.Count, 2)
            };

            // The label shows one date when both ends fall on the same day, otherwise a range. The
            // daily reconciliation gets every filtered invoice, returns included. Top items and
            // commissions get the sales and returns as separate sets, and the other breakdowns get
            // sales only.
            return new SalesReportDto
            {
                FromDate = fromDate.Date,
                ToDate = toDate.Date,
                Period = period,
                RangeLabel = fromDate.Date == toDate.Date
                    ? fromDate.ToString("dd MMM yyyy")
                    : $"{fromDate:dd MMM yyyy} - {toDate:dd MMM yyyy}",
                Summary = summary,
                Payments = BuildPaymentBreakdown(saleInvoices, paidAmount),
                Taxes = BuildTaxBreakdown(saleInvoices),
                TopItems = BuildTopSellingItems(saleInvoices, returnInvoices),
                Coupons = BuildCouponBreakdown(saleInvoices),
                DailyTrend = BuildDailyTrend(
                    saleInvoices, fromDate, toDate),
                DailyReconciliation = BuildDailyReconciliation(
                    invoices,
                    operatingExpenses,
                    shifts,
                    fromDate,
                    toDate),
                EmployeeCommissions =
                    BuildEmployeeCommissions(saleInvoices, returnInvoices)
            };
        }
    }
}
