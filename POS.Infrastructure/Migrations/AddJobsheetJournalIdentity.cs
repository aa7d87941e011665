/*
 * Extends the journal-identity view with three jobsheet reference types by splicing them into
 * ExtendBankJournalIdentity's text. Down restores that earlier text, and
 * AddGatewayEvidenceDelivery builds on this Definition.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911050000_AddJobsheetJournalIdentity")]
public sealed class AddJobsheetJournalIdentity : Migration
{
 /// <summary>
 /// A JobsheetReceivablePayment key is the jobsheet token plus the payment's position among that
 /// jobsheet's payments ordered by Id. With payments 7, 12 and 20, payment 12 gives T:2; the
 /// position is recomputed on every read from the payments present. Delivery journals key on the
 /// parent jobsheet's token alone, so all deliveries of one jobsheet share a DocumentKey.
 /// </summary>
 internal static string Definition => ExtendBankJournalIdentity.Definition.Replace("ELSE NULL END DocumentKey",
 @"WHEN j.ReferenceType=N'Jobsheet' THEN (SELECT CONVERT(nvarchar(36),x.PublicToken) FROM dbo.Jobsheets x WHERE x.Id=j.ReferenceId AND x.ClientTenantId=j.ClientTenantId AND x.OutletId=j.OutletId)
 WHEN j.ReferenceType=N'JobsheetDelivery' THEN (SELECT CONVERT(nvarchar(36),x.PublicToken) FROM dbo.JobsheetDeliveries d JOIN dbo.Jobsheets x ON x.Id=d.JobsheetId WHERE d.Id=j.ReferenceId AND x.ClientTenantId=j.ClientTenantId AND x.OutletId=j.OutletId)
 WHEN j.ReferenceType=N'JobsheetReceivablePayment' THEN (SELECT CONCAT(CONVERT(nvarchar(36),x.PublicToken),N':',CONVERT(nvarchar(20),(SELECT COUNT_BIG(*) FROM dbo.JobsheetReceivablePayments p WHERE p.JobsheetId=x.Id AND p.Id<=r.Id))) FROM dbo.JobsheetReceivablePayments r JOIN dbo.Jobsheets x ON x.Id=r.JobsheetId WHERE r.Id=j.ReferenceId AND x.ClientTenantId=j.ClientTenantId AND x.OutletId=j.OutletId)
 ELSE NULL END DocumentKey");

 protected override void Up(MigrationBuilder m)
{
 m.Sql(Definition);
}
 protected override void Down(MigrationBuilder m)
{
 m.Sql(ExtendBankJournalIdentity.Definition);
}
}
