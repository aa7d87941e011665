/*
 * Replaces the stored procedure that lists a tenant's GST amendments so that reading the list no
 * longer changes data. Up installs a body that only selects, and Down restores the earlier body,
 * which first promoted due Scheduled amendments to Active and then ran the same query. Both bodies
 * return the same columns in the same order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261015180000_MakeGstAmendmentListReadOnly")]
public sealed class MakeGstAmendmentListReadOnly : Migration
{
    /// <summary>
    /// Up drops the status UPDATE, so a Scheduled amendment keeps that status however often the
    /// list is read. The SQL is wrapped in EXEC of a Unicode string because CREATE OR ALTER
    /// PROCEDURE must be the first statement in its batch, which is why every quote inside is
    /// doubled.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // AffectedProductCount uses the HSN/SAC scope when it holds non-blank text, splitting on
        // commas and comparing trimmed codes, so scope "1001, 1002" counts products whose HsnCode
        // is 1002. Otherwise it counts products at the linked rule's GST rate, or every product of
        // the tenant when no rule is linked. RequiresAttention is 1 for PendingApproval, for
        // Scheduled amendments starting no more than seven days after today in UTC (past starts
        // included), or when an active outlet has not acknowledged a Scheduled or Active
        // amendment.
        migrationBuilder.Sql(@"EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_List @ClientTenantId int AS
 SELECT a.Id,a.TaxRuleId,a.RuleName,a.GstType,a.GstPercent,a.CessPercent,a.EffectiveFrom,a.EffectiveTo,a.HsnSacScope,a.NotificationNumber,a.NotificationDate,a.SourceUrl,a.EvidenceReference,a.ChangeSummary,a.Status,
  CASE WHEN NULLIF(LTRIM(RTRIM(a.HsnSacScope)),N'''') IS NULL THEN (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=a.ClientTenantId AND (a.TaxRuleId IS NULL OR p.TaxRate=(SELECT GstPercent FROM dbo.TaxRules WHERE Id=a.TaxRuleId)))
       ELSE (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=a.ClientTenantId AND EXISTS(SELECT 1 FROM STRING_SPLIT(a.HsnSacScope,N'','') s WHERE LTRIM(RTRIM(s.value))=LTRIM(RTRIM(p.HsnCode)))) END AffectedProductCount,
  a.CreatedBy,a.CreatedAt,a.SubmittedBy,a.SubmittedAt,a.ReviewedBy,a.ReviewedAt,a.ReviewNote,a.ActivatedTaxRuleId,ISNULL(e.FileName,N'''') EvidenceFileName,ISNULL(e.Sha256,N'''') EvidenceSha256,
  (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=a.ClientTenantId AND o.IsActive=1) OutletCount,(SELECT COUNT(DISTINCT k.OutletId) FROM dbo.GstAmendmentOutletAcknowledgements k WHERE k.GstAmendmentId=a.Id) AcknowledgedOutletCount,
  CAST(CASE WHEN a.Status=''PendingApproval'' OR (a.Status=''Scheduled'' AND a.EffectiveFrom<=DATEADD(day,7,CAST(SYSUTCDATETIME() AS date))) OR (a.Status IN(''Scheduled'',''Active'') AND EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=a.ClientTenantId AND o.IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.GstAmendmentOutletAcknowledgements k WHERE k.GstAmendmentId=a.Id AND k.OutletId=o.Id))) THEN 1 ELSE 0 END AS bit) RequiresAttention
 FROM dbo.GstAmendments a LEFT JOIN dbo.GstAmendmentEvidence e ON e.GstAmendmentId=a.Id WHERE a.ClientTenantId=@ClientTenantId ORDER BY a.CreatedAt DESC;');");
    }

    /// <summary>
    /// On rollback, each call first marks the tenant's Scheduled amendments whose EffectiveFrom is
    /// on or before today's UTC date as Active, so the returned rows already show them as Active.
    /// After that update, the seven-day attention test only sees Scheduled amendments that start
    /// after today.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_List @ClientTenantId int AS
 UPDATE dbo.GstAmendments SET Status=''Active'' WHERE ClientTenantId=@ClientTenantId AND Status=''Scheduled'' AND EffectiveFrom<=CAST(SYSUTCDATETIME() AS date);
 SELECT a.Id,a.TaxRuleId,a.RuleName,a.GstType,a.GstPercent,a.CessPercent,a.EffectiveFrom,a.EffectiveTo,a.HsnSacScope,a.NotificationNumber,a.NotificationDate,a.SourceUrl,a.EvidenceReference,a.ChangeSummary,a.Status,
  CASE WHEN NULLIF(LTRIM(RTRIM(a.HsnSacScope)),N'''') IS NULL THEN (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=a.ClientTenantId AND (a.TaxRuleId IS NULL OR p.TaxRate=(SELECT GstPercent FROM dbo.TaxRules WHERE Id=a.TaxRuleId)))
       ELSE (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=a.ClientTenantId AND EXISTS(SELECT 1 FROM STRING_SPLIT(a.HsnSacScope,N'','') s WHERE LTRIM(RTRIM(s.value))=LTRIM(RTRIM(p.HsnCode)))) END AffectedProductCount,
  a.CreatedBy,a.CreatedAt,a.SubmittedBy,a.SubmittedAt,a.ReviewedBy,a.ReviewedAt,a.ReviewNote,a.ActivatedTaxRuleId,ISNULL(e.FileName,N'''') EvidenceFileName,ISNULL(e.Sha256,N'''') EvidenceSha256,
  (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=a.ClientTenantId AND o.IsActive=1) OutletCount,(SELECT COUNT(DISTINCT k.OutletId) FROM dbo.GstAmendmentOutletAcknowledgements k WHERE k.GstAmendmentId=a.Id) AcknowledgedOutletCount,
  CAST(CASE WHEN a.Status=''PendingApproval'' OR (a.Status=''Scheduled'' AND a.EffectiveFrom<=DATEADD(day,7,CAST(SYSUTCDATETIME() AS date))) OR (a.Status IN(''Scheduled'',''Active'') AND EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=a.ClientTenantId AND o.IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.GstAmendmentOutletAcknowledgements k WHERE k.GstAmendmentId=a.Id AND k.OutletId=o.Id))) THEN 1 ELSE 0 END AS bit) RequiresAttention
 FROM dbo.GstAmendments a LEFT JOIN dbo.GstAmendmentEvidence e ON e.GstAmendmentId=a.Id WHERE a.ClientTenantId=@ClientTenantId ORDER BY a.CreatedAt DESC;');");
    }
}
