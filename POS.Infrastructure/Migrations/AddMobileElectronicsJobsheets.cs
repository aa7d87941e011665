/*
 * Creates the tables for device-repair jobsheets, their per-outlet numbering series and their
 * print templates, then seeds the permissions, feature flags and settings rows that switch the
 * module on. All of Up is one SQL batch run inside the migration transaction. The MERGE statements
 * update rows that match and the INSERT statements skip rows that already exist, so the seed steps
 * add no duplicates. Permissions, role grants and plan features apply across the database, while
 * feature enablement, series rows and template rows go only to tenants whose business profile is
 * MOBILE_ELECTRONICS. Down removes the seeded rows and then drops the three tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801210000_AddMobileElectronicsJobsheets")]
public sealed class AddMobileElectronicsJobsheets : Migration
{
    /// <summary>
    /// JobsheetSeriesSettings allows one row per outlet, with defaults of prefix JOB, NextNumber 1
    /// and padding 4. JobsheetTemplateSettings has two filtered unique indexes. One allows a single
    /// row per tenant with OutletId NULL, which acts as the tenant default. The other allows a
    /// single row per tenant and outlet. Jobsheets is unique on PublicToken, and JobsheetNumber is
    /// unique within an outlet. It is also indexed to list a tenant's jobs by status, newest
    /// ReceivedAt first.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The session value IsSuperAdmin is set to 1 before anything else in the batch runs.
        // Permissions are upserted by Code, so a rerun refreshes their name, group and order and
        // sets IsActive back to 1. OWNER and MANAGER receive every permission whose code starts
        // with jobsheet. (the four listed here plus any others with that prefix). CASHIER receives
        // only view and create. Every subscription plan includes both feature codes. Each active
        // outlet of a MOBILE_ELECTRONICS tenant gets a JOB series, and each such tenant gets a
        // default template whose HeaderText is its tenant name.
        migrationBuilder.Sql(@"
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
CREATE TABLE dbo.JobsheetSeriesSettings(
 Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,Prefix nvarchar(20) NOT NULL CONSTRAINT DF_JobsheetSeries_Prefix DEFAULT N'JOB',
 NextNumber int NOT NULL CONSTRAINT DF_JobsheetSeries_Next DEFAULT 1,NumberPadding int NOT NULL CONSTRAINT DF_JobsheetSeries_Padding DEFAULT 4,IsActive bit NOT NULL CONSTRAINT DF_JobsheetSeries_Active DEFAULT 1,
 CONSTRAINT FK_JobsheetSeries_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_JobsheetSeries_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id));
CREATE UNIQUE INDEX UX_JobsheetSeries_Outlet ON dbo.JobsheetSeriesSettings(OutletId);
CREATE TABLE dbo.JobsheetTemplateSettings(
 Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NULL,HeaderTitle nvarchar(120) NOT NULL CONSTRAINT DF_JobsheetTemplate_Title DEFAULT N'SERVICE JOB SHEET',
 HeaderText nvarchar(1000) NOT NULL CONSTRAINT DF_JobsheetTemplate_Header DEFAULT N'',FooterText nvarchar(1000) NOT NULL CONSTRAINT DF_JobsheetTemplate_Footer DEFAULT N'',
 TermsAndConditions nvarchar(3000) NOT NULL CONSTRAINT DF_JobsheetTemplate_Terms DEFAULT N'Jobsheet must be produced when taking delivery. Warranty applies only to the repair recorded on this jobsheet. Uncollected devices may be handled according to store policy.',
 ShowQrCode bit NOT NULL CONSTRAINT DF_JobsheetTemplate_Qr DEFAULT 1,CONSTRAINT FK_JobsheetTemplate_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_JobsheetTemplate_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id));
CREATE UNIQUE INDEX UX_JobsheetTemplate_TenantOutlet ON dbo.JobsheetTemplateSettings(ClientTenantId,OutletId) WHERE OutletId IS NOT NULL;
CREATE UNIQUE INDEX UX_JobsheetTemplate_TenantDefault ON dbo.JobsheetTemplateSettings(ClientTenantId) WHERE OutletId IS NULL;
CREATE TABLE dbo.Jobsheets(
 Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,JobsheetNumber nvarchar(60) NOT NULL,PublicToken uniqueidentifier NOT NULL,
 CustomerName nvarchar(150) NOT NULL,Mobile nvarchar(30) NOT NULL,DeviceType nvarchar(60) NOT NULL,Brand nvarchar(100) NOT NULL,ModelName nvarchar(150) NOT NULL,SerialOrImei nvarchar(100) NOT NULL,
 ReportedFault nvarchar(1000) NOT NULL,OtherFault nvarchar(1000) NOT NULL,Accessories nvarchar(500) NOT NULL,EstimatedAmount decimal(18,2) NOT NULL,AdvanceAmount decimal(18,2) NOT NULL,
 Status nvarchar(40) NOT NULL,ReceivedAt datetime2 NOT NULL,ExpectedDeliveryAt datetime2 NULL,ReceivedBy nvarchar(150) NOT NULL,TechnicianNotes nvarchar(2000) NOT NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,
 CONSTRAINT FK_Jobsheets_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_Jobsheets_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id));
CREATE UNIQUE INDEX UX_Jobsheets_PublicToken ON dbo.Jobsheets(PublicToken); CREATE UNIQUE INDEX UX_Jobsheets_OutletNumber ON dbo.Jobsheets(OutletId,JobsheetNumber); CREATE INDEX IX_Jobsheets_TenantStatus ON dbo.Jobsheets(ClientTenantId,Status,ReceivedAt DESC);

DECLARE @Permissions TABLE(Code nvarchar(80),Name nvarchar(100),GroupName nvarchar(60),Description nvarchar(250),DisplayOrder int);
INSERT @Permissions VALUES (N'jobsheet.view',N'View jobsheets',N'Jobsheets',N'View repair jobsheets and status.',610),(N'jobsheet.create',N'Create jobsheets',N'Jobsheets',N'Receive devices for repair.',611),(N'jobsheet.update',N'Update jobsheets',N'Jobsheets',N'Update diagnosis and repair status.',612),(N'jobsheet.template.manage',N'Manage jobsheet template',N'Jobsheets',N'Configure dynamic jobsheet header, footer and terms.',613);
MERGE dbo.Permissions t USING @Permissions s ON t.Code=s.Code WHEN MATCHED THEN UPDATE SET Name=s.Name,GroupName=s.GroupName,Description=s.Description,DisplayOrder=s.DisplayOrder,IsActive=1 WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(s.Code,s.Name,s.GroupName,s.Description,s.DisplayOrder,1);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed) SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p WHERE r.Code IN(N'OWNER',N'MANAGER') AND p.Code LIKE N'jobsheet.%' AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed) SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p WHERE r.Code=N'CASHIER' AND p.Code IN(N'jobsheet.view',N'jobsheet.create') AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);
MERGE dbo.FeatureDefinitions t USING(VALUES(N'JOBSHEETS',N'Jobsheets',N'Device repair intake and status tracking.'),(N'NAV_JOBSHEETS',N'Page · Jobsheets',N'Repair jobsheet operations.'))s(Code,Name,Description) ON t.Code=s.Code WHEN MATCHED THEN UPDATE SET Name=s.Name,Description=s.Description,IsActive=1 WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(s.Code,s.Name,s.Description,0,1);
INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded) SELECT p.Code,f.Code,1 FROM dbo.SubscriptionPlans p CROSS JOIN dbo.FeatureDefinitions f WHERE f.Code IN(N'JOBSHEETS',N'NAV_JOBSHEETS') AND NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures x WHERE x.PlanCode=p.Code AND x.FeatureCode=f.Code);
INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled) SELECT c.Id,f.Code,1 FROM dbo.ClientTenants c CROSS JOIN dbo.FeatureDefinitions f WHERE c.BusinessProfileCode=N'MOBILE_ELECTRONICS' AND f.Code IN(N'JOBSHEETS',N'NAV_JOBSHEETS') AND NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures x WHERE x.ClientTenantId=c.Id AND x.FeatureCode=f.Code);
INSERT dbo.JobsheetSeriesSettings(ClientTenantId,OutletId,Prefix,NextNumber,NumberPadding,IsActive) SELECT o.ClientTenantId,o.Id,N'JOB',1,4,1 FROM dbo.Outlets o JOIN dbo.ClientTenants c ON c.Id=o.ClientTenantId WHERE c.BusinessProfileCode=N'MOBILE_ELECTRONICS' AND o.IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.JobsheetSeriesSettings s WHERE s.OutletId=o.Id);
INSERT dbo.JobsheetTemplateSettings(ClientTenantId,HeaderTitle,HeaderText,FooterText,TermsAndConditions,ShowQrCode) SELECT c.Id,N'SERVICE JOB SHEET',c.Name,N'',N'Jobsheet must be produced when taking delivery. Warranty applies only to the repair recorded on this jobsheet. Uncollected devices may be handled according to store policy.',1 FROM dbo.ClientTenants c WHERE c.BusinessProfileCode=N'MOBILE_ELECTRONICS' AND NOT EXISTS(SELECT 1 FROM dbo.JobsheetTemplateSettings t WHERE t.ClientTenantId=c.Id AND t.OutletId IS NULL);", suppressTransaction: false);
    }

    /// <summary>
    /// Child rows are deleted before the rows they name: role grants before permissions, and tenant
    /// and plan features before feature definitions. This leaves no grant or feature row pointing
    /// at a removed code.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The session value IsSuperAdmin is set to 1 around the feature deletes and cleared to
        // NULL afterwards. Dropping the three tables discards every stored jobsheet, series and
        // template row.
        migrationBuilder.Sql(@"DELETE rp FROM dbo.RolePermissions rp JOIN dbo.Permissions p ON p.Id=rp.PermissionId WHERE p.Code LIKE N'jobsheet.%'; DELETE dbo.Permissions WHERE Code LIKE N'jobsheet.%';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DELETE dbo.TenantFeatures WHERE FeatureCode IN(N'JOBSHEETS',N'NAV_JOBSHEETS'); DELETE dbo.SubscriptionPlanFeatures WHERE FeatureCode IN(N'JOBSHEETS',N'NAV_JOBSHEETS'); DELETE dbo.FeatureDefinitions WHERE Code IN(N'JOBSHEETS',N'NAV_JOBSHEETS');
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
DROP TABLE dbo.Jobsheets; DROP TABLE dbo.JobsheetTemplateSettings; DROP TABLE dbo.JobsheetSeriesSettings;", suppressTransaction: false);
    }
}
