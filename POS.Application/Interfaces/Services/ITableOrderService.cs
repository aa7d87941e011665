/*
 * Declares the contract for dine-in table orders addressed by table code with an optional outlet.
 * It also covers a queue of external orders that can be accepted, rejected or marked food-ready.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ITableOrderService
{
    Task<List<DiningTableDto>> GetTablesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Callers that omit take get up to a default of 200 entries.
    /// </summary>
    Task<List<DigitalOrderQueueItemDto>> GetExternalOrdersAsync(string status = "", int take = 200, CancellationToken cancellationToken = default);
    Task<string> GetNextKotTokenAsync(int outletId, CancellationToken cancellationToken = default);
    Task<TableOrderDto> OpenAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default);
    Task<TableOrderDto> SaveAsync(string tableCode, UpsertTableOrderDto request, int? outletId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Accept and reject each come in two overloads, one addressing the order by table code and one
    /// by order id.
    /// </summary>
    Task<TableOrderDto> AcceptExternalAsync(string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrderDto> AcceptExternalAsync(int orderId, CancellationToken cancellationToken = default);
    Task<TableOrderDto> RejectExternalAsync(string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrderDto> RejectExternalAsync(int orderId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Marking food ready has only the order-id form, with no table-code overload.
    /// </summary>
    Task<TableOrderDto> MarkExternalFoodReadyAsync(int orderId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Closing returns no order, unlike the other table-code operations, which return a
    /// TableOrderDto.
    /// </summary>
    Task CloseAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default);
}
