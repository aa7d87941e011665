/*
 * Adds an AuthorityClaimed flag to hub registrations, defaulting to 0. It is then set to 1 for
 * hubs already registered as Primary with operational data ready.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911200000_RetainPrimaryAuthorityClaim")]
public sealed class RetainPrimaryAuthorityClaim : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // The named default fills existing rows while the column is added, so adding a NOT NULL
        // column succeeds on a table that already has rows.
        m.Sql("ALTER TABLE dbo.OutletHubRegistrations ADD AuthorityClaimed bit NOT NULL CONSTRAINT DF_OutletHubRegistrations_AuthorityClaimed DEFAULT 0;", false);
        m.Sql("UPDATE dbo.OutletHubRegistrations SET AuthorityClaimed=1 WHERE HubRole=N'Primary' AND OperationalDataReady=1;", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain outlet write authority across re-pairing and recovery.");
}
