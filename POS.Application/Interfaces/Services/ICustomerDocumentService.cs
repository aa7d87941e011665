/*
 * Serves invoice and repair documents by Guid token and builds links to them, either from a record
 * id or from a kind and token pair.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

/// <summary>Customer-facing invoice and repair-card documents behind customer-bound tokens.</summary>
public interface ICustomerDocumentService
{
    Task<CustomerDocumentDto?> GetInvoiceAsync(Guid token, CancellationToken cancellationToken = default);
    Task<CustomerDocumentDto?> GetRepairAsync(Guid token, CancellationToken cancellationToken = default);

    Task<string?> GetInvoiceLinkAsync(int id, CancellationToken cancellationToken = default);
    Task<string?> GetRepairLinkAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Maps a kind and a record id to a token; GetLinkByTokenAsync takes the same kind string
    /// together with a token.
    /// </summary>
    Task<Guid> ResolveTokenAsync(string kind, int id, CancellationToken cancellationToken = default);
    Task<string?> GetLinkByTokenAsync(string kind, Guid token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other link builders, RepairLink is synchronous and needs only the token.
    /// </summary>
    string RepairLink(Guid token);
}
