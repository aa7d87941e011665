/*
 * Row shape that SmsShortLinks reads from dbo.CustomerShortLinks through raw SQL; a null RevokedAt
 * means the link has not been revoked.
 */
namespace POS.Infrastructure.Messaging;

public sealed class ShortLinkRow
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public int ClientTenantId { get; set; }
    public int OutletId { get; set; }
    public string DocumentType { get; set; } = "";
    public Guid DocumentToken { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}
