/*
 * Backs a table-facing digital menu: it loads the menu for an outlet and table code, and submits
 * an order. Both calls can return null.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IDigitalMenuService
{
    Task<DigitalMenuDto?> GetMenuAsync(int outletId, string tableCode, CancellationToken cancellationToken = default);
    Task<DigitalMenuOrderResultDto?> SubmitOrderAsync(int outletId, DigitalMenuOrderRequestDto request, CancellationToken cancellationToken = default);
}
