/*
 * Gives every approval audit row a unique SyncId. The column is added as nullable, filled in for
 * existing rows, made required with a NEWID() default for later inserts, and then given a unique
 * index. Rollback is refused.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911160000_AddApprovalAuditSyncIdentity")]
public sealed class AddApprovalAuditSyncIdentity : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        m.Sql("ALTER TABLE dbo.ApprovalAuditLogs ADD SyncId uniqueidentifier NULL;", false);
        // Uses the first 16 bytes of a SHA-256 hash over a fixed prefix plus tenant, outlet and
        // id, so the same existing row always maps to the same GUID.
        m.Sql("UPDATE dbo.ApprovalAuditLogs SET SyncId=CONVERT(uniqueidentifier,SUBSTRING(HASHBYTES('SHA2_256',CONCAT('GaldaNo.ApprovalAuditLogs:',ClientTenantId,':',OutletId,':',Id)),1,16));", false);
        m.Sql("ALTER TABLE dbo.ApprovalAuditLogs ALTER COLUMN SyncId uniqueidentifier NOT NULL; ALTER TABLE dbo.ApprovalAuditLogs ADD CONSTRAINT DF_ApprovalAuditLogs_SyncId DEFAULT NEWID() FOR SyncId;", false);
        m.Sql("CREATE UNIQUE INDEX UX_ApprovalAuditLogs_SyncId ON dbo.ApprovalAuditLogs(SyncId);", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Keep approval audit identities.");
}
