/*
 * Creates a table holding one JSON settings document per client tenant and outlet, keyed by the
 * pair, with the tenant required to exist. Down drops it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))][Migration("20260909100000_AddCustomerPortalSettings")]
public sealed class AddCustomerPortalSettings : Migration
{
 /// <summary>
 /// OutletId has no foreign key, so 0 can serve as the client-wide row that fnRepairLinkHours
 /// reads.
 /// </summary>
 protected override void Up(MigrationBuilder m)=>m.Sql("""
CREATE TABLE dbo.CustomerPortalSettings(ClientTenantId int NOT NULL,OutletId int NOT NULL,
 SettingsJson nvarchar(max) NOT NULL,PRIMARY KEY(ClientTenantId,OutletId),
 CONSTRAINT FK_CustomerPortalSettings_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id));
""");
 protected override void Down(MigrationBuilder m)=>m.Sql("DROP TABLE dbo.CustomerPortalSettings;");
}
