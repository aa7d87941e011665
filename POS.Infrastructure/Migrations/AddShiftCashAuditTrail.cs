/*
 * Creates ShiftCashAuditLogs, a table of cash amount overrides recorded against shift sessions,
 * together with its three indexes. This happens only when the table does not yet exist. The index
 * creation sits inside the same BEGIN block, so an existing table is left unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260820110000_AddShiftCashAuditTrail")]
public sealed class AddShiftCashAuditTrail : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ShiftSessionId has a foreign key to ShiftSessions, so each row must reference an
        // existing session. Under the default NO ACTION rule, a session that still has log rows
        // cannot be deleted. Each index starts with a filter column and ends with CreatedAt, which
        // supports lookups by tenant, outlet or session over a time range.
        migrationBuilder.Sql("""
IF OBJECT_ID(N'dbo.ShiftCashAuditLogs', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ShiftCashAuditLogs
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_ShiftCashAuditLogs PRIMARY KEY,
        ClientTenantId int NULL,
        OutletId int NOT NULL,
        ShiftSessionId int NOT NULL,
        ShiftNumber nvarchar(40) NOT NULL,
        ActionCode nvarchar(40) NOT NULL,
        SystemAmount decimal(18,2) NOT NULL,
        OverrideAmount decimal(18,2) NOT NULL,
        Difference decimal(18,2) NOT NULL,
        Reason nvarchar(500) NOT NULL,
        ActorUserId int NULL,
        ActorStaffUserId int NULL,
        ActorName nvarchar(120) NOT NULL,
        ActorRoleCode nvarchar(40) NOT NULL,
        CreatedAt datetime2 NOT NULL,
        CONSTRAINT FK_ShiftCashAuditLogs_ShiftSessions_ShiftSessionId
            FOREIGN KEY (ShiftSessionId) REFERENCES dbo.ShiftSessions(Id)
    );
    CREATE INDEX IX_ShiftCashAuditLogs_ClientTenantId_CreatedAt ON dbo.ShiftCashAuditLogs(ClientTenantId, CreatedAt);
    CREATE INDEX IX_ShiftCashAuditLogs_OutletId_CreatedAt ON dbo.ShiftCashAuditLogs(OutletId, CreatedAt);
    CREATE INDEX IX_ShiftCashAuditLogs_ShiftSessionId_CreatedAt ON dbo.ShiftCashAuditLogs(ShiftSessionId, CreatedAt);
END;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
