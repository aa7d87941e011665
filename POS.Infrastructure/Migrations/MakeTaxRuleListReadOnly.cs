/*
 * Replaces the procedure that lists tax rules so that reading them does not insert rows. Up
 * installs a select-only body, and Down restores one that first seeded two default rules for a
 * tenant that had none. A null tenant id returns the rules of all tenants.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261015181000_MakeTaxRuleListReadOnly")]
public sealed class MakeTaxRuleListReadOnly : Migration
{
    /// <summary>
    /// ProductCount counts products of the rule's tenant whose GST and cess rates both equal the
    /// rule's. Results sort by name, with the highest version first within each name.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(@"EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetTaxRules @ClientTenantId int=NULL AS
BEGIN
 SET NOCOUNT ON;
 SELECT r.Id,r.Name,r.GstType,r.GstPercent,r.CessPercent,r.Version,r.EffectiveFrom,r.EffectiveTo,r.ChangeReason,r.IsDefault,r.IsActive,
  (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=r.ClientTenantId AND p.TaxRate=r.GstPercent AND p.CessRate=r.CessPercent) ProductCount,r.UpdatedAt
 FROM dbo.TaxRules r WHERE @ClientTenantId IS NULL OR r.ClientTenantId=@ClientTenantId ORDER BY r.Name,r.Version DESC;
END');");

    /// <summary>
    /// On rollback, a call for a tenant with no tax rules inserts two default rules before
    /// selecting, so even the first read returns them. A null tenant id skips the insert.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(@"EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetTaxRules @ClientTenantId int=NULL AS
BEGIN
 SET NOCOUNT ON;
 IF @ClientTenantId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.TaxRules WHERE ClientTenantId=@ClientTenantId) INSERT dbo.TaxRules(ClientTenantId,Name,GstType,GstPercent,CessPercent,IsDefault,IsActive,Version,EffectiveFrom,ChangeReason) VALUES(@ClientTenantId,N''GST 5% Food'',N''CGST + SGST'',5,0,1,1,1,''20170701'',N''System default''),(@ClientTenantId,N''GST 0% Exempt'',N''Exempt'',0,0,0,1,1,''20170701'',N''System default'');
 SELECT r.Id,r.Name,r.GstType,r.GstPercent,r.CessPercent,r.Version,r.EffectiveFrom,r.EffectiveTo,r.ChangeReason,r.IsDefault,r.IsActive,
  (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=r.ClientTenantId AND p.TaxRate=r.GstPercent AND p.CessRate=r.CessPercent) ProductCount,r.UpdatedAt
 FROM dbo.TaxRules r WHERE @ClientTenantId IS NULL OR r.ClientTenantId=@ClientTenantId ORDER BY r.Name,r.Version DESC;
END');");
}
