/*
 * Adds employee shift rostering to the schema and seeds the data it needs in one SQL batch.
 * Outlets gain a roster time format and an enforcement flag, and new tables hold per-outlet shift
 * templates, dated staff assignments built from those templates, and an audit trail of assignment
 * status changes. ShiftSessions gains optional links back to an assignment and a template. The
 * batch then registers roster permissions and features, grants them to roles, plans and tenants,
 * and turns each outlet's existing start and end time into a first template. Every step checks for
 * what it would create, so rerunning the batch adds nothing twice.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext and Migration attributes tie this class to PosDbContext and give EF Core the id
/// that orders it among the other migrations.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260820120000_AddEmployeeShiftRoster")]
public sealed class AddEmployeeShiftRoster : Migration
{
    /// <summary>
    /// The foreign keys decide what may be deleted: removing an outlet cascades to its templates,
    /// removing an assignment sets ShiftSessions.EmployeeShiftAssignmentId to NULL, and an
    /// assignment that still has audit rows cannot be deleted. The unique key on assignments allows
    /// a staff member only one row per outlet, work date and template, though the same person may
    /// hold two different templates on one date.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // IsSuperAdmin is set to 1 in session context before any data change. Each MERGE inserts
        // missing codes and, for existing ones, overwrites their text and sets IsActive to 1.
        // Grants go only to system roles: OWNER gets view and manage, MANAGER view only; every
        // plan and tenant gets both features enabled. A STANDARD template is made only for outlets
        // without any template whose start and end text both parse as times: start '09:00', end
        // '17:00', grace 10 gives 09:00–17:00 with 15 early and 10 late minutes, while an empty
        // start becomes NULL through NULLIF and skips the outlet.
        migrationBuilder.Sql(@"EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;

IF COL_LENGTH('dbo.Outlets','ShiftRosterTimeFormat') IS NULL
    ALTER TABLE dbo.Outlets ADD ShiftRosterTimeFormat nvarchar(4) NOT NULL CONSTRAINT DF_Outlets_ShiftRosterTimeFormat DEFAULT('12');

IF COL_LENGTH('dbo.Outlets','RequirePublishedShiftAssignment') IS NULL
    ALTER TABLE dbo.Outlets ADD RequirePublishedShiftAssignment bit NOT NULL CONSTRAINT DF_Outlets_RequirePublishedShiftAssignment DEFAULT(0);

IF OBJECT_ID(N'dbo.OutletShiftTemplates',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.OutletShiftTemplates(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_OutletShiftTemplates PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NOT NULL, Name nvarchar(80) NOT NULL, Code nvarchar(40) NOT NULL,
  StartTime time NOT NULL, EndTime time NOT NULL, EarlyOpenMinutes int NOT NULL CONSTRAINT DF_OutletShiftTemplates_Early DEFAULT(15),
  LateCloseMinutes int NOT NULL CONSTRAINT DF_OutletShiftTemplates_Late DEFAULT(30), ColorCode nvarchar(16) NOT NULL CONSTRAINT DF_OutletShiftTemplates_Color DEFAULT('#0f8f79'),
  IsActive bit NOT NULL CONSTRAINT DF_OutletShiftTemplates_Active DEFAULT(1), CreatedAt datetime2 NOT NULL, UpdatedAt datetime2 NOT NULL,
  CONSTRAINT FK_OutletShiftTemplates_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id) ON DELETE CASCADE,
  CONSTRAINT UX_OutletShiftTemplates_Outlet_Code UNIQUE(OutletId,Code));
 CREATE INDEX IX_OutletShiftTemplates_ClientTenantId ON dbo.OutletShiftTemplates(ClientTenantId);
END;

IF OBJECT_ID(N'dbo.EmployeeShiftAssignments',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.EmployeeShiftAssignments(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmployeeShiftAssignments PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NOT NULL, ShiftTemplateId int NOT NULL, StaffUserId int NOT NULL,
  WorkDate datetime2 NOT NULL, ScheduledStartAtUtc datetime2 NOT NULL, ScheduledEndAtUtc datetime2 NOT NULL,
  Status nvarchar(20) NOT NULL, Notes nvarchar(500) NOT NULL CONSTRAINT DF_EmployeeShiftAssignments_Notes DEFAULT(''),
  PublishedAt datetime2 NULL, PublishedByUserId int NULL, PublishedByName nvarchar(120) NOT NULL CONSTRAINT DF_EmployeeShiftAssignments_Publisher DEFAULT(''),
  CreatedAt datetime2 NOT NULL, UpdatedAt datetime2 NOT NULL,
  CONSTRAINT FK_EmployeeShiftAssignments_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
  CONSTRAINT FK_EmployeeShiftAssignments_Templates_ShiftTemplateId FOREIGN KEY(ShiftTemplateId) REFERENCES dbo.OutletShiftTemplates(Id),
  CONSTRAINT UX_EmployeeShiftAssignments UNIQUE(OutletId,WorkDate,StaffUserId,ShiftTemplateId));
 CREATE INDEX IX_EmployeeShiftAssignments_Tenant_Date_Status ON dbo.EmployeeShiftAssignments(ClientTenantId,WorkDate,Status);
END;

IF OBJECT_ID(N'dbo.EmployeeShiftAssignmentAuditLogs',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.EmployeeShiftAssignmentAuditLogs(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmployeeShiftAssignmentAuditLogs PRIMARY KEY,
  ClientTenantId int NULL,OutletId int NOT NULL,EmployeeShiftAssignmentId int NOT NULL,ActionCode nvarchar(40) NOT NULL,
  FromStatus nvarchar(20) NOT NULL CONSTRAINT DF_RosterAudit_From DEFAULT(''),ToStatus nvarchar(20) NOT NULL CONSTRAINT DF_RosterAudit_To DEFAULT(''),
  ActorUserId int NULL,ActorStaffUserId int NULL,ActorName nvarchar(120) NOT NULL,Reason nvarchar(500) NOT NULL CONSTRAINT DF_RosterAudit_Reason DEFAULT(''),CreatedAt datetime2 NOT NULL,
  CONSTRAINT FK_RosterAudit_Assignment FOREIGN KEY(EmployeeShiftAssignmentId) REFERENCES dbo.EmployeeShiftAssignments(Id));
 CREATE INDEX IX_RosterAudit_Assignment_Created ON dbo.EmployeeShiftAssignmentAuditLogs(EmployeeShiftAssignmentId,CreatedAt);
END;

IF COL_LENGTH('dbo.ShiftSessions','EmployeeShiftAssignmentId') IS NULL ALTER TABLE dbo.ShiftSessions ADD EmployeeShiftAssignmentId int NULL;
IF COL_LENGTH('dbo.ShiftSessions','ShiftTemplateId') IS NULL ALTER TABLE dbo.ShiftSessions ADD ShiftTemplateId int NULL;
IF COL_LENGTH('dbo.ShiftSessions','ScheduledStartAtUtc') IS NULL ALTER TABLE dbo.ShiftSessions ADD ScheduledStartAtUtc datetime2 NULL;
IF COL_LENGTH('dbo.ShiftSessions','ScheduledEndAtUtc') IS NULL ALTER TABLE dbo.ShiftSessions ADD ScheduledEndAtUtc datetime2 NULL;
IF NOT EXISTS(SELECT 1 FROM sys.foreign_keys WHERE name='FK_ShiftSessions_EmployeeShiftAssignments_EmployeeShiftAssignmentId')
 ALTER TABLE dbo.ShiftSessions ADD CONSTRAINT FK_ShiftSessions_EmployeeShiftAssignments_EmployeeShiftAssignmentId FOREIGN KEY(EmployeeShiftAssignmentId) REFERENCES dbo.EmployeeShiftAssignments(Id) ON DELETE SET NULL;

MERGE dbo.Permissions target USING(VALUES
(N'finance.shift.roster.view',N'View employee shift roster',N'Shift',N'View published employee schedules and the live outlet staffing board.',187),
(N'finance.shift.roster.manage',N'Manage employee shift roster',N'Shift',N'Create templates, assign employees, publish schedules and control assignment enforcement.',188)
) source(Code,Name,GroupName,Description,DisplayOrder) ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,GroupName=source.GroupName,Description=source.Description,DisplayOrder=source.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(source.Code,source.Name,source.GroupName,source.Description,source.DisplayOrder,1);

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p
WHERE r.IsSystem=1 AND ((r.Code=N'OWNER' AND p.Code IN(N'finance.shift.roster.view',N'finance.shift.roster.manage')) OR (r.Code=N'MANAGER' AND p.Code=N'finance.shift.roster.view'))
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);

MERGE dbo.FeatureDefinitions target USING(VALUES
(N'SHIFT_ROSTER',N'Employee Shift Roster',N'Outlet shift templates, employee scheduling, publishing and live staffing controls.'),
(N'NAV_SHIFT_ROSTER',N'Page · Employee Shift Roster',N'Employee scheduling inside the shift workspace.')
) source(Code,Name,Description) ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,IsCore=0,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(source.Code,source.Name,source.Description,0,1);

INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT p.Code,f.Code,1 FROM dbo.SubscriptionPlans p CROSS JOIN dbo.FeatureDefinitions f WHERE f.Code IN(N'SHIFT_ROSTER',N'NAV_SHIFT_ROSTER')
AND NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures x WHERE x.PlanCode=p.Code AND x.FeatureCode=f.Code);
INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled)
SELECT c.Id,f.Code,1 FROM dbo.ClientTenants c CROSS JOIN dbo.FeatureDefinitions f WHERE f.Code IN(N'SHIFT_ROSTER',N'NAV_SHIFT_ROSTER')
AND NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures x WHERE x.ClientTenantId=c.Id AND x.FeatureCode=f.Code);

INSERT dbo.OutletShiftTemplates(ClientTenantId,OutletId,Name,Code,StartTime,EndTime,EarlyOpenMinutes,LateCloseMinutes,ColorCode,IsActive,CreatedAt,UpdatedAt)
SELECT o.ClientTenantId,o.Id,N'Standard shift',N'STANDARD',
 TRY_CONVERT(time,NULLIF(o.ShiftStartTime,'')),TRY_CONVERT(time,NULLIF(o.ShiftEndTime,'')),15,o.ShiftGraceMinutes,N'#0f8f79',1,SYSUTCDATETIME(),SYSUTCDATETIME()
FROM dbo.Outlets o WHERE TRY_CONVERT(time,NULLIF(o.ShiftStartTime,'')) IS NOT NULL AND TRY_CONVERT(time,NULLIF(o.ShiftEndTime,'')) IS NOT NULL
AND NOT EXISTS(SELECT 1 FROM dbo.OutletShiftTemplates t WHERE t.OutletId=o.Id);");
    }
    /// <summary>
    /// Down runs no SQL, so a rollback leaves the roster tables, columns, permissions and seeded
    /// rows in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {}
}
