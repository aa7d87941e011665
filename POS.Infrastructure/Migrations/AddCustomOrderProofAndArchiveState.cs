using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Adds the design-proof state (status, who approved it and when) and the archive time that the
/// custom order service reads and writes. Orders with a DeletedAt stay stored but drop out of the
/// lists.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20261117090000_AddCustomOrderProofAndArchiveState")]
public sealed class AddCustomOrderProofAndArchiveState : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing orders get an empty design status from the named default, so the column can be
        // NOT NULL. Each COL_LENGTH guard skips a column that is already there.
        migrationBuilder.Sql(@"IF COL_LENGTH('outlet.CustomOrders','DesignStatus') IS NULL
    ALTER TABLE outlet.CustomOrders ADD DesignStatus nvarchar(30) NOT NULL
        CONSTRAINT DF_CustomOrders_DesignStatus DEFAULT N'';
IF COL_LENGTH('outlet.CustomOrders','ProofApprovedBy') IS NULL
    ALTER TABLE outlet.CustomOrders ADD ProofApprovedBy nvarchar(160) NULL;
IF COL_LENGTH('outlet.CustomOrders','ProofApprovedAtUtc') IS NULL
    ALTER TABLE outlet.CustomOrders ADD ProofApprovedAtUtc datetime2 NULL;
IF COL_LENGTH('outlet.CustomOrders','DeletedAt') IS NULL
    ALTER TABLE outlet.CustomOrders ADD DeletedAt datetime2 NULL;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('outlet.CustomOrders','DesignStatus') IS NOT NULL
BEGIN
    IF OBJECT_ID('outlet.DF_CustomOrders_DesignStatus','D') IS NOT NULL
        ALTER TABLE outlet.CustomOrders DROP CONSTRAINT DF_CustomOrders_DesignStatus;
    ALTER TABLE outlet.CustomOrders DROP COLUMN DesignStatus;
END;
IF COL_LENGTH('outlet.CustomOrders','ProofApprovedBy') IS NOT NULL
    ALTER TABLE outlet.CustomOrders DROP COLUMN ProofApprovedBy;
IF COL_LENGTH('outlet.CustomOrders','ProofApprovedAtUtc') IS NOT NULL
    ALTER TABLE outlet.CustomOrders DROP COLUMN ProofApprovedAtUtc;
IF COL_LENGTH('outlet.CustomOrders','DeletedAt') IS NOT NULL
    ALTER TABLE outlet.CustomOrders DROP COLUMN DeletedAt;");
    }
}
