/*
 * Declares the contract for jobsheet work: listing and paging, reading one record, saving,
 * deleting, a public status lookup by Guid token, per-tenant series settings and per-outlet
 * template settings. It also covers a repair workflow of status updates, repair item additions,
 * finalizing, delivery and receivable collection. Most read and write members take a baseUrl
 * string with the request. Several workflow members return a nullable JobsheetWorkflowDto, so
 * callers must handle a null result. Every member is asynchronous and accepts an optional
 * CancellationToken.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

/// <summary>Captures repair intake, spare-part requirements and delivery records.</summary>
public interface IJobsheetService
{
    /// <summary>
    /// Unpaged list where both search and outletId are nullable, so either filter can be left out.
    /// </summary>
    Task<List<JobsheetDto>> GetAsync(
        string? search,
        int? outletId,
        string baseUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Paged form of the list. pageNumber and pageSize are plain ints with no defaults, and the
    /// nullable paymentStatus and jobsheetStatus strings add optional filters.
    /// </summary>
    Task<JobsheetPageDto> GetPageAsync(
        string? search,
        int? outletId,
        string? paymentStatus,
        string? jobsheetStatus,
        int pageNumber,
        int pageSize,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task<JobsheetDto?> GetAsync(
        int id,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task<JobsheetDto> SaveAsync(
        JobsheetUpsertDto request,
        string baseUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same upsert request as SaveAsync, but SaveAsync returns a non-nullable JobsheetDto
    /// while this result may be null.
    /// </summary>
    Task<JobsheetDto?> ConfirmSaveAsync(
        JobsheetUpsertDto request,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task<JobsheetDto?> SaveStickerUnlockAsync(
        int id,
        JobsheetStickerUnlockDto request,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        int id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks the record up by a Guid token rather than the int id, and unlike the other reads it
    /// takes no baseUrl.
    /// </summary>
    Task<JobsheetPublicStatusDto?> GetPublicStatusAsync(
        Guid token,
        CancellationToken cancellationToken = default);

    Task<List<JobsheetSeriesSettingsDto>> GetSeriesAsync(
        int? clientTenantId = null,
        CancellationToken cancellationToken = default);

    Task<JobsheetSeriesSettingsDto> SaveSeriesAsync(
        JobsheetSeriesSettingsDto request,
        CancellationToken cancellationToken = default);

    Task<JobsheetTemplateSettingsDto> GetTemplateAsync(
        int? outletId,
        int? clientTenantId = null,
        CancellationToken cancellationToken = default);

    Task<JobsheetTemplateSettingsDto> SaveTemplateAsync(
        JobsheetTemplateSettingsDto request,
        CancellationToken cancellationToken = default);

    Task<JobsheetWorkflowDto?> GetWorkflowAsync(
        int id,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task<List<JobsheetRepairProductDto>> SearchRepairProductsAsync(
        int outletId,
        string? search,
        CancellationToken cancellationToken = default);

    Task<JobsheetWorkflowDto?> UpdateStatusAsync(
        JobsheetStatusUpdateDto request,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task<JobsheetWorkflowDto?> AddRepairItemAsync(
        JobsheetRepairItemAddDto request,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task<JobsheetWorkflowDto?> FinalizeRepairAsync(
        JobsheetRepairFinalizeDto request,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task<JobsheetWorkflowDto?> DeliverAsync(
        JobsheetDeliveryRequestDto request,
        string baseUrl,
        CancellationToken cancellationToken = default);

    Task CollectReceivableAsync(
        JobsheetReceivablePaymentDto request,
        CancellationToken cancellationToken = default);

    Task<List<RepairFaultDefinitionDto>> GetFaultDefinitionsAsync(
        CancellationToken cancellationToken = default);

    Task<RepairFaultDefinitionDto> AddFaultDefinitionAsync(
        RepairFaultDefinitionCreateDto request,
        CancellationToken cancellationToken = default);
}
