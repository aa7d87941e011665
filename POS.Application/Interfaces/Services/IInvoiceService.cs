/*
 * Covers invoices: checkout quotes, lists of all invoices or one shift's invoices, detail by id,
 * sales and profit-and-loss reports built from the same request DTO, creation, accounting
 * readiness for an outlet and date, and payment collection.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IInvoiceService
{
    Task<CounterCheckoutQuote> QuoteCounterCheckoutAsync(CounterCheckoutQuoteRequest request, CancellationToken cancellationToken = default);
    Task<List<InvoiceListDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<List<InvoiceListDto>> GetByShiftAsync(int shiftId, CancellationToken cancellationToken = default);
    Task<InvoiceDetailDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<SalesReportDto> GetSalesReportAsync(SalesReportRequestDto request, CancellationToken cancellationToken = default);
    Task<ProfitLossReportDto> GetProfitLossReportAsync(SalesReportRequestDto request, CancellationToken cancellationToken = default);
    Task<InvoiceDetailDto> CreateAsync(CreateInvoiceDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// paymentMethods is a single nullable string rather than a list.
    /// </summary>
    Task<InvoiceAccountingReadinessDto> GetAccountingReadinessAsync(int outletId, DateTime invoiceDate, string? paymentMethods, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the invoice id separately from the payment DTO and returns the invoice detail.
    /// </summary>
    Task<InvoiceDetailDto> CollectPaymentAsync(int invoiceId, CollectInvoicePaymentDto request, CancellationToken cancellationToken = default);
}
