/*
 * Creates dbo.OutletGatewayEvidence, a tenant-filtered table holding one JSON payload per payment
 * order along with a processing status. It also rebuilds dbo.OutletJournalIdentities with a
 * PaymentOrder branch on top of the jobsheet version. Down throws, so neither change is reverted.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911100000_AddGatewayEvidenceDelivery")]
public sealed class AddGatewayEvidenceDelivery : Migration
{
 protected override void Up(MigrationBuilder m)
{
 // UNIQUE on PaymentOrderId allows one evidence row per order, and new rows start as Pending with
 // an empty LastError. The filter predicate hides rows whose ClientTenantId fails
 // Security.fn_TenantAccess, and the AFTER INSERT block predicate rejects such inserts.
 m.Sql("""
CREATE TABLE dbo.OutletGatewayEvidence(
 PublicId uniqueidentifier NOT NULL PRIMARY KEY, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 PaymentOrderId bigint NOT NULL UNIQUE, PayloadJson nvarchar(max) NOT NULL, PayloadHash varchar(64) NOT NULL,
 ProcessingStatus nvarchar(30) NOT NULL DEFAULT N'Pending', LastError nvarchar(1000) NOT NULL DEFAULT N'',
 CreatedAtUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(), AppliedAtUtc datetime2 NULL);
CREATE INDEX IX_OutletGatewayEvidence_Pending ON dbo.OutletGatewayEvidence(ClientTenantId,OutletId,ProcessingStatus,CreatedAtUtc);
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletGatewayEvidence');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletGatewayEvidence AFTER INSERT');
""");
 // The replacement ends with the same ELSE NULL END DocumentKey text, so the CASE stays closed. A
 // PaymentOrder journal with ReferenceId 42, on a jobsheet with token T, gets DocumentKey T:42.
 m.Sql(AddJobsheetJournalIdentity.Definition.Replace("ELSE NULL END DocumentKey",
  """
 WHEN j.ReferenceType=N'PaymentOrder' THEN (SELECT CONCAT(CONVERT(nvarchar(36),x.PublicToken),N':',CONVERT(nvarchar(30),p.PaymentOrderId)) FROM dbo.JobsheetGatewayPayments p JOIN dbo.Jobsheets x ON x.Id=p.JobsheetId WHERE p.PaymentOrderId=j.ReferenceId AND p.ClientTenantId=j.ClientTenantId AND p.OutletId=j.OutletId)
  ELSE NULL END DocumentKey
 """));
}
 protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain payment evidence.");
}
