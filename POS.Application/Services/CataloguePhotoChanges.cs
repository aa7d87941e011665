using System.Security.Cryptography;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

/// <summary>
/// Shared photo rules of products and categories: who may read or change a catalogue photo, and
/// what a photo change stores.
/// </summary>
internal static class CataloguePhotoChanges
{
    /// <summary>
    /// A photo belongs to a tenant and an outlet, as the photo check constraint requires. A caller
    /// other than a super admin must be in that tenant, and in that outlet when their outlet list
    /// is not empty.
    /// </summary>
    public static void EnsureScope(ICurrentUserContext currentUser, int? clientTenantId, int? outletId)
    {
        if (clientTenantId is null || outletId is null)
            throw new BusinessRuleException("Assign the item to a business outlet before using catalogue photos.");
        if (!currentUser.IsSuperAdmin &&
            (currentUser.ClientTenantId != clientTenantId ||
             (currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(outletId.Value))))
            throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// Returns the photo to store, or null when the change removes it. Content that is the stored
    /// thumbnail itself (same SHA-256) is kept byte for byte instead of being encoded again; any
    /// other content is normalised by the processor.
    /// </summary>
    public static CataloguePhotoDto? Resolve(string? currentSha256, CataloguePhotoChangeDto request,
        ICataloguePhotoProcessor? processor)
    {
        if (string.IsNullOrWhiteSpace(request.ContentBase64))
            return null;
        var content = request.ContentBase64.Trim();
        if (currentSha256 is not null && TryDecode(content) is { } bytes &&
            string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), currentSha256, StringComparison.OrdinalIgnoreCase))
            return new CataloguePhotoDto(content, currentSha256, bytes.Length);
        if (processor is null)
            throw new BusinessRuleException("Catalogue photos cannot be processed on this server.");
        return processor.Normalize(content);
    }

    private static byte[]? TryDecode(string content)
    {
        try { return Convert.FromBase64String(content); }
        catch (FormatException) { return null; }
    }
}
