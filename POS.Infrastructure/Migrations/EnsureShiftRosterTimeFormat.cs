/*
 * Adds Outlets.ShiftRosterTimeFormat with default '12' when the column is missing, so the column
 * exists even if the roster migration's own guarded add did not create it. Down removes the
 * column.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260820130500_EnsureShiftRosterTimeFormat")]
public sealed class EnsureShiftRosterTimeFormat : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.Outlets', N'ShiftRosterTimeFormat') IS NULL
BEGIN
    ALTER TABLE dbo.Outlets
    ADD ShiftRosterTimeFormat nvarchar(4) NOT NULL
        CONSTRAINT DF_Outlets_ShiftRosterTimeFormat DEFAULT(N'12');
END;");
    }
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // SQL Server refuses to drop a column that still has a default constraint. For that
        // reason, the constraint's generated name is looked up from the catalog and dropped
        // through dynamic SQL, and only then is the column itself dropped.
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.Outlets', N'ShiftRosterTimeFormat') IS NOT NULL
BEGIN
    DECLARE @constraintName sysname;
    SELECT @constraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c
        ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID(N'dbo.Outlets')
      AND c.name = N'ShiftRosterTimeFormat';

    IF @constraintName IS NOT NULL
        EXEC(N'ALTER TABLE dbo.Outlets DROP CONSTRAINT ' + QUOTENAME(@constraintName));

    ALTER TABLE dbo.Outlets DROP COLUMN ShiftRosterTimeFormat;
END;");
    }
}
