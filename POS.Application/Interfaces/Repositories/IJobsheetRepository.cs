/*
 * Declares jobsheet data access for repair jobs: search and paged listings with status counts,
 * lookups by id or public token, series and template settings, repair items, status history,
 * delivery, payments, receivable collection and fault definitions. Save commands are recorded and
 * found by tenant, outlet, command id and hash. Workflow steps such as status updates, finalising
 * and delivery are single calls taking a tenant id, a request DTO and a user.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IJobsheetRepository
{
    /// <summary>
    /// The lookup is keyed on the hash as well as the command id, and the nullable Guid it returns
    /// is the same type as the publicToken given to RecordSaveCommandAsync.
    /// </summary>
    Task<Guid?> FindSaveCommandAsync(int tenantId, int outletId, Guid commandId, string hash, CancellationToken cancellationToken = default);
    Task RecordSaveCommandAsync(int tenantId, int outletId, Guid commandId, string hash, Guid publicToken, CancellationToken cancellationToken = default);
    Task<OutletJobsheetStateDto> CaptureSyncStateAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same jobsheet and payment DTO as RecordCollectionAsync, so a caller can test for
    /// an existing collection before recording one.
    /// </summary>
    Task<bool> IsCollectionRecordedAsync(Jobsheet job, JobsheetReceivablePaymentDto request, CancellationToken cancellationToken = default);
    Task RecordCollectionAsync(Jobsheet job, JobsheetReceivablePaymentDto request, CancellationToken cancellationToken = default);
    Task<List<Jobsheet>> GetAsync(string? search, int? outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// StatusCounts is a count per status name, returned alongside the page.
    /// </summary>
    Task<(List<Jobsheet> Items, int TotalCount, Dictionary<string,int> StatusCounts)> GetPageAsync(string? search, int? outletId, string? paymentStatus, string? jobsheetStatus, int pageNumber, int pageSize, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a set of jobsheet ids and returns one summary list, so the payments for a whole page
    /// come from a single call.
    /// </summary>
    Task<List<JobsheetPaymentSummaryDto>> GetPaymentSummariesAsync(IEnumerable<int> jobsheetIds, CancellationToken cancellationToken = default);
    Task<Jobsheet?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Jobsheet?> GetPublicAsync(Guid token, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default);
    Task<List<JobsheetSeriesSettings>> GetSeriesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GetSeriesAsync, this takes one outlet and returns a single nullable settings object.
    /// </summary>
    Task<JobsheetSeriesSettings?> GetSeriesForUpdateAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// outletId is nullable as well as clientTenantId, so a template can be requested without an
    /// outlet.
    /// </summary>
    Task<JobsheetTemplateSettings?> GetTemplateAsync(int? outletId, int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task AddAsync(Jobsheet jobsheet, CancellationToken cancellationToken = default);
    void Update(Jobsheet jobsheet);
    /// <summary>
    /// Returns an int rather than the entity, and takes the client tenant id along with the
    /// jobsheet id.
    /// </summary>
    Task<int> DeletePristineAsync(int id, int clientTenantId, CancellationToken cancellationToken = default);
    Task SaveSeriesAsync(JobsheetSeriesSettings settings, CancellationToken cancellationToken = default);
    Task SaveTemplateAsync(JobsheetTemplateSettings settings, CancellationToken cancellationToken = default);
    Task<List<JobsheetRepairProductDto>> SearchRepairProductsAsync(int outletId, string? search, CancellationToken cancellationToken = default);
    Task<List<JobsheetStatusHistoryDto>> GetHistoryAsync(int jobsheetId, CancellationToken cancellationToken = default);
    Task<List<JobsheetRepairItemDto>> GetRepairItemsAsync(int jobsheetId, CancellationToken cancellationToken = default);
    Task<JobsheetDeliveryDto?> GetDeliveryAsync(int jobsheetId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Gateway payments and receivable payments are read as two separate decimal totals for one
    /// jobsheet.
    /// </summary>
    Task<decimal> GetVerifiedGatewayPaymentsAsync(int jobsheetId, CancellationToken cancellationToken = default);
    Task<decimal> GetReceivablePaymentsAsync(int jobsheetId, CancellationToken cancellationToken = default);
    Task UpdateStatusAsync(int tenantId, JobsheetStatusUpdateDto request, string user, CancellationToken cancellationToken = default);
    Task AddRepairItemAsync(int tenantId, JobsheetRepairItemAddDto request, string user, CancellationToken cancellationToken = default);
    Task FinalizeRepairAsync(int tenantId, JobsheetRepairFinalizeDto request, string user, CancellationToken cancellationToken = default);
    Task DeliverAsync(int tenantId, JobsheetDeliveryRequestDto request, string user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike RecordCollectionAsync, this takes a tenant id and user along with the payment DTO,
    /// not a loaded Jobsheet.
    /// </summary>
    Task CollectReceivableAsync(int tenantId, JobsheetReceivablePaymentDto request, string user, CancellationToken cancellationToken = default);
    /// <summary>
    /// tenantId is nullable for reads but required when adding a definition, which returns the
    /// created definition DTO.
    /// </summary>
    Task<List<RepairFaultDefinitionDto>> GetFaultDefinitionsAsync(int? tenantId, CancellationToken cancellationToken = default);
    Task<RepairFaultDefinitionDto> AddFaultDefinitionAsync(int tenantId, string name, CancellationToken cancellationToken = default);
}
