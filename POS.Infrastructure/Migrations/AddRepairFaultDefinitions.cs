/*
 * Creates a catalog of repair fault names that holds shared rows, which have a null
 * ClientTenantId, alongside tenant-owned rows. It seeds 23 shared faults and adds
 * usp_Jobsheet_AddFaultDefinition, which returns a matching active definition and creates a tenant
 * row only when none exists. Down drops the procedure and then the table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260802013000_AddRepairFaultDefinitions")]
public sealed class AddRepairFaultDefinitions : Migration
{
    /// <summary>
    /// NormalizedName is a persisted trimmed upper-case copy of Name, so ' touch not working '
    /// normalizes to 'TOUCH NOT WORKING'. The two filtered unique indexes keep names unique among
    /// shared rows and within each tenant separately, so the indexes alone would let a tenant row
    /// repeat a shared name.
    /// </summary>
    protected override void Up(MigrationBuilder m)
    {
        // The procedure trims the name and rejects anything shorter than two characters. It
        // inserts only when no active shared or tenant row has the same normalized name, then
        // returns one match, preferring the tenant's own row. Adding 'touch not working' inserts
        // nothing and returns the shared row with IsSystem 1. An inactive tenant row with that
        // name does not count as a match, so the insert then hits the tenant unique index and the
        // call rolls back.
        m.Sql(@"CREATE TABLE dbo.RepairFaultDefinitions(Id int IDENTITY PRIMARY KEY,ClientTenantId int NULL,Name nvarchar(180) NOT NULL,NormalizedName AS UPPER(LTRIM(RTRIM(Name))) PERSISTED,IsSystem bit NOT NULL,IsActive bit NOT NULL,CreatedAt datetime2 NOT NULL,CONSTRAINT FK_RepairFaultDefinitions_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id));
CREATE UNIQUE INDEX UX_RepairFaultDefinitions_System ON dbo.RepairFaultDefinitions(NormalizedName) WHERE ClientTenantId IS NULL;
CREATE UNIQUE INDEX UX_RepairFaultDefinitions_Tenant ON dbo.RepairFaultDefinitions(ClientTenantId,NormalizedName) WHERE ClientTenantId IS NOT NULL;
INSERT dbo.RepairFaultDefinitions(ClientTenantId,Name,IsSystem,IsActive,CreatedAt) VALUES
(NULL,N'Dead / not powering on',1,1,SYSUTCDATETIME()),(NULL,N'Display broken',1,1,SYSUTCDATETIME()),(NULL,N'Display lines / flickering',1,1,SYSUTCDATETIME()),(NULL,N'Touch not working',1,1,SYSUTCDATETIME()),(NULL,N'Battery draining',1,1,SYSUTCDATETIME()),(NULL,N'Battery swollen',1,1,SYSUTCDATETIME()),(NULL,N'Not charging',1,1,SYSUTCDATETIME()),(NULL,N'Charging slowly',1,1,SYSUTCDATETIME()),(NULL,N'Charging port damaged',1,1,SYSUTCDATETIME()),(NULL,N'Speaker not working',1,1,SYSUTCDATETIME()),(NULL,N'Microphone not working',1,1,SYSUTCDATETIME()),(NULL,N'No network / signal',1,1,SYSUTCDATETIME()),(NULL,N'SIM not detected',1,1,SYSUTCDATETIME()),(NULL,N'Wi-Fi / Bluetooth issue',1,1,SYSUTCDATETIME()),(NULL,N'Camera not working',1,1,SYSUTCDATETIME()),(NULL,N'Water / liquid damage',1,1,SYSUTCDATETIME()),(NULL,N'Overheating',1,1,SYSUTCDATETIME()),(NULL,N'Software / hanging',1,1,SYSUTCDATETIME()),(NULL,N'Password / lock issue',1,1,SYSUTCDATETIME()),(NULL,N'Back panel damaged',1,1,SYSUTCDATETIME()),(NULL,N'Button not working',1,1,SYSUTCDATETIME()),(NULL,N'Data recovery',1,1,SYSUTCDATETIME()),(NULL,N'Motherboard issue',1,1,SYSUTCDATETIME());
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Jobsheet_AddFaultDefinition @ClientTenantId int,@Name nvarchar(180) AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRY BEGIN TRAN;SET @Name=LTRIM(RTRIM(@Name));IF LEN(@Name)<2 THROW 51000,''Fault name must contain at least two characters.'',1;IF NOT EXISTS(SELECT 1 FROM dbo.RepairFaultDefinitions WHERE IsActive=1 AND (ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId) AND NormalizedName=UPPER(@Name)) INSERT dbo.RepairFaultDefinitions(ClientTenantId,Name,IsSystem,IsActive,CreatedAt)VALUES(@ClientTenantId,@Name,0,1,SYSUTCDATETIME());SELECT TOP(1) Id,Name,IsSystem FROM dbo.RepairFaultDefinitions WHERE IsActive=1 AND (ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId) AND NormalizedName=UPPER(@Name) ORDER BY CASE WHEN ClientTenantId=@ClientTenantId THEN 0 ELSE 1 END;COMMIT;END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH END');");
    }

    protected override void Down(MigrationBuilder m)
    {
        // The procedure is dropped before the table it reads, and tenant-added faults are lost
        // together with the table.
        m.Sql(@"DROP PROCEDURE IF EXISTS dbo.usp_Jobsheet_AddFaultDefinition;DROP TABLE dbo.RepairFaultDefinitions;");
    }
}
