/*
 * Creates receipt template settings per tenant and per outlet, and seeds one tenant-wide default
 * row for every tenant from the Receipt.* entries in AppSettings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801223000_AddOutletReceiptTemplates")]
public sealed class AddOutletReceiptTemplates : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A tenant has at most one default row (OutletId NULL), and an outlet has at most one row
        // of its own. The LEFT JOIN is not filtered by tenant, so every tenant reads the same
        // Receipt.* entries. MAX(CASE ...) pivots those key/value rows into columns. For example,
        // if only Receipt.FooterText = Thanks is stored, each tenant gets footer Thanks,
        // BusinessName from its own Name, label GSTIN, paper Thermal80, and empty address and
        // phone. With no Receipt.* rows, the LEFT JOIN still yields one row per tenant, so every
        // fallback applies. All five Show flags start at 1.
        migrationBuilder.Sql(@"CREATE TABLE dbo.ReceiptTemplateSettings(
 Id int IDENTITY PRIMARY KEY, ClientTenantId int NOT NULL, OutletId int NULL,
 BusinessName nvarchar(160) NOT NULL, AddressLine1 nvarchar(250) NOT NULL, AddressLine2 nvarchar(250) NOT NULL,
 PhoneNumber nvarchar(40) NOT NULL, TaxNumberLabel nvarchar(40) NOT NULL, TaxNumber nvarchar(60) NOT NULL,
 FooterText nvarchar(250) NOT NULL, ShowOutletName bit NOT NULL, ShowCustomerName bit NOT NULL,
 ShowServiceMode bit NOT NULL, ShowPaymentDetails bit NOT NULL, ShowReprintLabel bit NOT NULL,
 DefaultPaperProfile nvarchar(40) NOT NULL, UpdatedAt datetime2 NOT NULL,
 CONSTRAINT FK_ReceiptTemplateSettings_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
 CONSTRAINT FK_ReceiptTemplateSettings_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id));
CREATE UNIQUE INDEX UX_ReceiptTemplateSettings_ClientDefault ON dbo.ReceiptTemplateSettings(ClientTenantId) WHERE OutletId IS NULL;
CREATE UNIQUE INDEX UX_ReceiptTemplateSettings_Outlet ON dbo.ReceiptTemplateSettings(OutletId) WHERE OutletId IS NOT NULL;

INSERT dbo.ReceiptTemplateSettings(ClientTenantId,OutletId,BusinessName,AddressLine1,AddressLine2,PhoneNumber,TaxNumberLabel,TaxNumber,FooterText,ShowOutletName,ShowCustomerName,ShowServiceMode,ShowPaymentDetails,ShowReprintLabel,DefaultPaperProfile,UpdatedAt)
SELECT c.Id,NULL,
 COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.BusinessName' THEN a.[Value] END),c.Name),
 COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.AddressLine1' THEN a.[Value] END),N''),
 COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.AddressLine2' THEN a.[Value] END),N''),
 COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.PhoneNumber' THEN a.[Value] END),N''),
 COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.TaxNumberLabel' THEN a.[Value] END),N'GSTIN'),
 COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.TaxNumber' THEN a.[Value] END),N''),
 COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.FooterText' THEN a.[Value] END),N'Thank you, visit again.'),
 1,1,1,1,1,COALESCE(MAX(CASE WHEN a.[Key]=N'Receipt.DefaultPaperProfile' THEN a.[Value] END),N'Thermal80'),SYSUTCDATETIME()
FROM dbo.ClientTenants c LEFT JOIN dbo.AppSettings a ON a.[Key] LIKE N'Receipt.%' GROUP BY c.Id,c.Name;", suppressTransaction: false);
    }
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table removes the seeded defaults and any outlet rows. The AppSettings
        // entries they were copied from stay in place.
        migrationBuilder.Sql(@"DROP TABLE dbo.ReceiptTemplateSettings;", suppressTransaction: false);
    }
}
