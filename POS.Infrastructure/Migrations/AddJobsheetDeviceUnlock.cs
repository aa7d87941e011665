/*
 * Adds three device unlock columns to Jobsheets: a flag, an unlock type and an unlock value. Each
 * column is created only when it is missing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260830160000_AddJobsheetDeviceUnlock")]
public sealed class AddJobsheetDeviceUnlock : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // All three columns are NOT NULL with defaults, so SQL Server fills current rows with
        // HasDeviceUnlock 0 and empty type and value strings, not NULL. A stored type must fit in
        // 20 characters and a value in 64.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.Jobsheets',N'HasDeviceUnlock') IS NULL ALTER TABLE dbo.Jobsheets ADD HasDeviceUnlock bit NOT NULL CONSTRAINT DF_Jobsheets_HasDeviceUnlock DEFAULT 0;
IF COL_LENGTH(N'dbo.Jobsheets',N'DeviceUnlockType') IS NULL ALTER TABLE dbo.Jobsheets ADD DeviceUnlockType nvarchar(20) NOT NULL CONSTRAINT DF_Jobsheets_DeviceUnlockType DEFAULT N'';
IF COL_LENGTH(N'dbo.Jobsheets',N'DeviceUnlockValue') IS NULL ALTER TABLE dbo.Jobsheets ADD DeviceUnlockValue nvarchar(64) NOT NULL CONSTRAINT DF_Jobsheets_DeviceUnlockValue DEFAULT N'';
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}
