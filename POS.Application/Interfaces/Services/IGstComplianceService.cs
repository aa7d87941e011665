/*
 * Covers GST compliance: it lists periods, moves a period through a transition request, saves a
 * document's compliance data and returns that invoice's detail, and imports Gstr2b data with a
 * result DTO.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IGstComplianceService
{
    Task<List<GstCompliancePeriodDto>> GetPeriodsAsync(CancellationToken cancellationToken = default);
    Task<GstCompliancePeriodDto> TransitionPeriodAsync(GstPeriodTransitionDto request,
        CancellationToken cancellationToken = default);
    Task<InvoiceDetailDto> SaveDocumentComplianceAsync(GstDocumentComplianceDto request,
        CancellationToken cancellationToken = default);
    Task<Gstr2bImportResultDto> ImportGstr2bAsync(Gstr2bImportDto request,
        CancellationToken cancellationToken = default);
}
