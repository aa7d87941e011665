/*
 * Builds the owner-admin security model in SQL Server. It creates tables for permissions, roles,
 * staff users, role-to-permission grants and staff-to-outlet links, and indexes them. It seeds a
 * permission catalogue and six system roles, then installs five stored procedures that list and
 * save roles and staff. Up runs these batches in order because each table's foreign keys need the
 * tables created before it, and the seed matches on the unique codes those tables carry. Down
 * removes the procedures first, then the tables from the most dependent inward.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Each batch in Up either checks for what it creates or replaces it: tables and indexes are
/// created only when missing, seed rows are merged on Code, grant rows are inserted only when the
/// pair is absent, and procedures use CREATE OR ALTER. An existing table with a different shape is
/// left as it is, not altered.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260430090000_AddOwnerAdminPermissions")]
public class AddOwnerAdminPermissions : Migration
{
    /// <summary>
    /// AddStaffPasswordLogin's Down restores this definition.
    /// </summary>
    internal const string GetStaffUsersSql = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetStaffUsers
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT su.Id,
               su.FullName,
               su.PhoneNumber,
               su.Email,
               su.RoleId,
               r.Name AS RoleName,
               su.IsActive,
               CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
               ISNULL(STUFF((
                    SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                    FROM dbo.StaffUserOutlets suo
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY suo.OutletId
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
               ISNULL(STUFF((
                    SELECT ', ' + o.Name + ' (' + o.Code + ')'
                    FROM dbo.StaffUserOutlets suo
                    INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY o.Name
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, ''), '') AS OutletNames
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        ORDER BY su.IsActive DESC, su.FullName;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// AddStaffPasswordLogin's Down restores this definition.
    /// </summary>
    internal const string UpsertStaffUserSql = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertStaffUser
    @Id int,
    @FullName nvarchar(120),
    @PhoneNumber nvarchar(20),
    @Email nvarchar(120),
    @Pin nvarchar(12) = NULL,
    @RoleId int,
    @IsActive bit,
    @OutletIds nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @StaffUserId int = @Id;
        DECLARE @Outlets TABLE (OutletId int NOT NULL PRIMARY KEY);

        INSERT INTO @Outlets (OutletId)
        SELECT DISTINCT TRY_CONVERT(int, value)
        FROM STRING_SPLIT(ISNULL(@OutletIds, ''), ',')
        WHERE TRY_CONVERT(int, value) IS NOT NULL;

        IF @StaffUserId = 0
        BEGIN
            INSERT INTO dbo.StaffUsers (FullName, PhoneNumber, Email, PinHash, RoleId, IsActive)
            VALUES (LTRIM(RTRIM(@FullName)),
                    LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))),
                    LTRIM(RTRIM(ISNULL(@Email, ''))),
                    CASE WHEN @Pin IS NULL OR LTRIM(RTRIM(@Pin)) = '' THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Pin)) END,
                    @RoleId,
                    @IsActive);
            SET @StaffUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.StaffUsers
            SET FullName = LTRIM(RTRIM(@FullName)),
                PhoneNumber = LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))),
                Email = LTRIM(RTRIM(ISNULL(@Email, ''))),
                PinHash = CASE WHEN @Pin IS NULL OR LTRIM(RTRIM(@Pin)) = '' THEN PinHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Pin)) END,
                RoleId = @RoleId,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @StaffUserId;
        END

        DELETE suo
        FROM dbo.StaffUserOutlets suo
        WHERE suo.StaffUserId = @StaffUserId
          AND NOT EXISTS (SELECT 1 FROM @Outlets selected WHERE selected.OutletId = suo.OutletId);

        INSERT INTO dbo.StaffUserOutlets (StaffUserId, OutletId)
        SELECT @StaffUserId, selected.OutletId
        FROM @Outlets selected
        INNER JOIN dbo.Outlets o ON o.Id = selected.OutletId
        WHERE NOT EXISTS (
            SELECT 1
            FROM dbo.StaffUserOutlets existing
            WHERE existing.StaffUserId = @StaffUserId AND existing.OutletId = selected.OutletId
        );

        COMMIT TRANSACTION;

        SELECT su.Id,
               su.FullName,
               su.PhoneNumber,
               su.Email,
               su.RoleId,
               r.Name AS RoleName,
               su.IsActive,
               CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
               ISNULL(STUFF((
                    SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                    FROM dbo.StaffUserOutlets suo
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY suo.OutletId
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
               ISNULL(STUFF((
                    SELECT ', ' + o.Name + ' (' + o.Code + ')'
                    FROM dbo.StaffUserOutlets suo
                    INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY o.Name
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, ''), '') AS OutletNames
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        WHERE su.Id = @StaffUserId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// Each migrationBuilder.Sql call runs as its own batch, which CREATE OR ALTER PROCEDURE needs
    /// because it must be the first statement of its batch.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Code is the key that the seed, the role procedures and the grant lists match on, and the
        // index below makes it unique. Description, DisplayOrder and IsActive default to '', 0 and
        // 1, so inserts may leave them out.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.Permissions', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Permissions
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Permissions PRIMARY KEY,
        Code nvarchar(80) NOT NULL,
        Name nvarchar(100) NOT NULL,
        GroupName nvarchar(60) NOT NULL,
        Description nvarchar(250) NOT NULL CONSTRAINT DF_Permissions_Description DEFAULT '',
        DisplayOrder int NOT NULL CONSTRAINT DF_Permissions_DisplayOrder DEFAULT 0,
        IsActive bit NOT NULL CONSTRAINT DF_Permissions_IsActive DEFAULT 1
    );
END
""");

        // IsSystem is set to 1 only by the seed; the role upsert creates new roles with 0 and
        // never changes the flag on update.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.Roles', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Roles
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Roles PRIMARY KEY,
        Code nvarchar(40) NOT NULL,
        Name nvarchar(80) NOT NULL,
        Description nvarchar(250) NOT NULL CONSTRAINT DF_Roles_Description DEFAULT '',
        IsSystem bit NOT NULL CONSTRAINT DF_Roles_IsSystem DEFAULT 0,
        IsActive bit NOT NULL CONSTRAINT DF_Roles_IsActive DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_Roles_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL
    );
END
""");

        // PinHash is varbinary(32), the exact size of the SHA2_256 digest written by the staff
        // upsert, and stays NULL for a user with no PIN. Phone and Email default to '' rather than
        // NULL, which lets the filtered indexes below skip blanks. RoleId must name an existing
        // role.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.StaffUsers', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.StaffUsers
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StaffUsers PRIMARY KEY,
        FullName nvarchar(120) NOT NULL,
        PhoneNumber nvarchar(20) NOT NULL CONSTRAINT DF_StaffUsers_Phone DEFAULT '',
        Email nvarchar(120) NOT NULL CONSTRAINT DF_StaffUsers_Email DEFAULT '',
        PinHash varbinary(32) NULL,
        RoleId int NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_StaffUsers_IsActive DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_StaffUsers_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL,
        CONSTRAINT FK_StaffUsers_Roles_RoleId FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id)
    );
END
""");

        // Deleting a role cascades to its grants, but a permission row cannot be deleted while any
        // role still holds it. The procedures here only write IsAllowed = 1, and the role readers
        // list only rows with 1.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.RolePermissions', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.RolePermissions
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_RolePermissions PRIMARY KEY,
        RoleId int NOT NULL,
        PermissionId int NOT NULL,
        IsAllowed bit NOT NULL CONSTRAINT DF_RolePermissions_IsAllowed DEFAULT 1,
        CONSTRAINT FK_RolePermissions_Roles_RoleId FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id) ON DELETE CASCADE,
        CONSTRAINT FK_RolePermissions_Permissions_PermissionId FOREIGN KEY (PermissionId) REFERENCES dbo.Permissions(Id)
    );
END
""");

        // dbo.Outlets is referenced but not created here, so it must already exist when this batch
        // runs. Deleting a staff user removes its outlet links.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.StaffUserOutlets', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.StaffUserOutlets
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StaffUserOutlets PRIMARY KEY,
        StaffUserId int NOT NULL,
        OutletId int NOT NULL,
        CONSTRAINT FK_StaffUserOutlets_StaffUsers_StaffUserId FOREIGN KEY (StaffUserId) REFERENCES dbo.StaffUsers(Id) ON DELETE CASCADE,
        CONSTRAINT FK_StaffUserOutlets_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END
""");

        // The unique indexes on Code and on the (RoleId, PermissionId) and (StaffUserId, OutletId)
        // pairs back up the NOT EXISTS guards in the seed and upserts. A duplicate role code saved
        // through the role upsert raises an error and the save rolls back. Phone and Email indexes
        // are filtered to non-blank values, so the '' rows are left out.
        migrationBuilder.Sql("""
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Permissions_Code' AND object_id = OBJECT_ID('dbo.Permissions'))
    CREATE UNIQUE INDEX IX_Permissions_Code ON dbo.Permissions(Code);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Permissions_GroupName_DisplayOrder' AND object_id = OBJECT_ID('dbo.Permissions'))
    CREATE INDEX IX_Permissions_GroupName_DisplayOrder ON dbo.Permissions(GroupName, DisplayOrder);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Roles_Code' AND object_id = OBJECT_ID('dbo.Roles'))
    CREATE UNIQUE INDEX IX_Roles_Code ON dbo.Roles(Code);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_RolePermissions_RoleId_PermissionId' AND object_id = OBJECT_ID('dbo.RolePermissions'))
    CREATE UNIQUE INDEX IX_RolePermissions_RoleId_PermissionId ON dbo.RolePermissions(RoleId, PermissionId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_RoleId' AND object_id = OBJECT_ID('dbo.StaffUsers'))
    CREATE INDEX IX_StaffUsers_RoleId ON dbo.StaffUsers(RoleId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_PhoneNumber' AND object_id = OBJECT_ID('dbo.StaffUsers'))
    CREATE INDEX IX_StaffUsers_PhoneNumber ON dbo.StaffUsers(PhoneNumber) WHERE PhoneNumber <> '';
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_Email' AND object_id = OBJECT_ID('dbo.StaffUsers'))
    CREATE INDEX IX_StaffUsers_Email ON dbo.StaffUsers(Email) WHERE Email <> '';
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUserOutlets_StaffUserId_OutletId' AND object_id = OBJECT_ID('dbo.StaffUserOutlets'))
    CREATE UNIQUE INDEX IX_StaffUserOutlets_StaffUserId_OutletId ON dbo.StaffUserOutlets(StaffUserId, OutletId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUserOutlets_OutletId' AND object_id = OBJECT_ID('dbo.StaffUserOutlets'))
    CREATE INDEX IX_StaffUserOutlets_OutletId ON dbo.StaffUserOutlets(OutletId);
""");

        // The permission seed merges on Code: rerunning it refreshes name, group, description and
        // order, sets IsActive back to 1, and inserts only missing codes. Seeded roles are always
        // stored with IsSystem = 1. Grants come from splitting each role's comma list, trimming
        // each code and joining to Permissions, so a code with no catalogue row is skipped.
        // Existing pairs are kept and nothing is revoked. For example, CASHIER gets five grants,
        // MANAGER ten (all but masters.manage and users.manage), and OWNER all twelve.
        migrationBuilder.Sql("""
DECLARE @SeedPermissions TABLE (Code nvarchar(80), Name nvarchar(100), GroupName nvarchar(60), Description nvarchar(250), DisplayOrder int);
INSERT INTO @SeedPermissions VALUES
('pos.open', 'Open POS', 'POS', 'Open the POS billing screen.', 10),
('pos.bill.create', 'Create bill', 'POS', 'Add items and create active bills.', 20),
('pos.bill.hold', 'Hold or park bill', 'POS', 'Hold, restore, and park customer bills.', 30),
('pos.bill.discount', 'Apply discount', 'Billing', 'Apply item or bill level discount.', 40),
('pos.bill.void', 'Void or clear bill', 'Billing', 'Void, clear, or cancel a running bill.', 50),
('pos.payment.collect', 'Collect payment', 'Billing', 'Collect cash, card, wallet, due, or split payments.', 60),
('tables.open', 'Open table orders', 'Tables', 'Open dine-in tables and create table orders.', 70),
('tables.move', 'Move or merge table', 'Tables', 'Move, merge, or split dine-in tables.', 80),
('kot.manage', 'Manage KOT', 'Kitchen', 'Send, reprint, or cancel KOT items.', 90),
('reports.view', 'View reports', 'Reports', 'View sales and operational reports.', 100),
('masters.manage', 'Manage masters', 'Admin', 'Manage outlets, catalogs, products, categories, taxes, and settings.', 110),
('users.manage', 'Manage users and roles', 'Admin', 'Create staff, roles, permissions, and approval rules.', 120);

MERGE dbo.Permissions AS target
USING @SeedPermissions AS source ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET
    Name = source.Name,
    GroupName = source.GroupName,
    Description = source.Description,
    DisplayOrder = source.DisplayOrder,
    IsActive = 1
WHEN NOT MATCHED THEN
    INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
    VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);

DECLARE @SeedRoles TABLE (Code nvarchar(40), Name nvarchar(80), Description nvarchar(250), PermissionCodes nvarchar(max));
INSERT INTO @SeedRoles VALUES
('OWNER', 'Owner Admin', 'Full client owner access for all outlet operations.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.payment.collect,tables.open,tables.move,kot.manage,reports.view,masters.manage,users.manage'),
('MANAGER', 'Manager', 'Outlet manager with billing, tables, reports, and approval access.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.payment.collect,tables.open,tables.move,kot.manage,reports.view'),
('CASHIER', 'Cashier', 'Counter billing and payment collection.', 'pos.open,pos.bill.create,pos.bill.hold,pos.payment.collect,tables.open'),
('KITCHEN', 'Kitchen', 'Kitchen display and KOT handling.', 'kot.manage'),
('DELIVERY', 'Delivery Staff', 'Delivery order handling.', 'pos.open,pos.bill.create'),
('INVENTORY', 'Inventory Staff', 'Product and stock management.', 'masters.manage,reports.view');

MERGE dbo.Roles AS target
USING @SeedRoles AS source ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET
    Name = source.Name,
    Description = source.Description,
    IsSystem = 1,
    IsActive = 1
WHEN NOT MATCHED THEN
    INSERT (Code, Name, Description, IsSystem, IsActive)
    VALUES (source.Code, source.Name, source.Description, 1, 1);

INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
SELECT r.Id, p.Id, 1
FROM @SeedRoles sr
INNER JOIN dbo.Roles r ON r.Code = sr.Code
CROSS APPLY STRING_SPLIT(sr.PermissionCodes, ',') split
INNER JOIN dbo.Permissions p ON p.Code = LTRIM(RTRIM(split.value))
WHERE NOT EXISTS (
    SELECT 1
    FROM dbo.RolePermissions existing
    WHERE existing.RoleId = r.Id AND existing.PermissionId = p.Id
);
""");

        // Returns only active permissions, sorted by group, then DisplayOrder, with Name breaking
        // ties. The role upsert does not check IsActive, so inactive codes can still appear in
        // grants.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetPermissions
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT Id, Code, Name, GroupName, Description, DisplayOrder, IsActive
        FROM dbo.Permissions
        WHERE IsActive = 1
        ORDER BY GroupName, DisplayOrder, Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END
""");

        // The LEFT JOIN keeps roles with no staff; their UserCount is 0 because COUNT ignores the
        // NULL ids. PermissionCodes is built by FOR XML PATH concatenation: for codes a and b the
        // subquery yields ',a,b', STUFF drops the first character to give 'a,b', and ISNULL turns
        // a role with no grants into ''. Reading the result with TYPE and .value stops characters
        // such as & from coming back entity-escaped. System roles are listed first, then by name.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetRoles
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT r.Id,
               r.Code,
               r.Name,
               r.Description,
               r.IsSystem,
               r.IsActive,
               COUNT(DISTINCT su.Id) AS UserCount,
               ISNULL(STUFF((
                    SELECT ',' + p.Code
                    FROM dbo.RolePermissions rp
                    INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                    WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1
                    ORDER BY p.DisplayOrder
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
        FROM dbo.Roles r
        LEFT JOIN dbo.StaffUsers su ON su.RoleId = r.Id
        GROUP BY r.Id, r.Code, r.Name, r.Description, r.IsSystem, r.IsActive
        ORDER BY r.IsSystem DESC, r.Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END
""");

        // Id 0 inserts a new role; any other Id updates that row. Code is trimmed and upper-cased,
        // so 'cashier2 ' is stored as 'CASHIER2'. The permission list is split on commas, trimmed,
        // stripped of blanks and de-duplicated into a keyed table. The role's grants are then
        // synchronised to it: unlisted ones are deleted and missing ones inserted, so an empty or
        // NULL list removes every grant. Unknown codes are dropped by the joins. Any error rolls
        // the whole save back before being rethrown, and the saved role is read back after COMMIT.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertRole
    @Id int,
    @Code nvarchar(40),
    @Name nvarchar(80),
    @Description nvarchar(250),
    @IsActive bit,
    @PermissionCodes nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @RoleId int = @Id;
        DECLARE @Permissions TABLE (Code nvarchar(80) NOT NULL PRIMARY KEY);

        INSERT INTO @Permissions (Code)
        SELECT DISTINCT LTRIM(RTRIM(value))
        FROM STRING_SPLIT(ISNULL(@PermissionCodes, ''), ',')
        WHERE LTRIM(RTRIM(value)) <> '';

        IF @RoleId = 0
        BEGIN
            INSERT INTO dbo.Roles (Code, Name, Description, IsSystem, IsActive)
            VALUES (UPPER(LTRIM(RTRIM(@Code))), LTRIM(RTRIM(@Name)), LTRIM(RTRIM(@Description)), 0, @IsActive);
            SET @RoleId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.Roles
            SET Code = UPPER(LTRIM(RTRIM(@Code))),
                Name = LTRIM(RTRIM(@Name)),
                Description = LTRIM(RTRIM(@Description)),
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @RoleId;
        END

        DELETE rp
        FROM dbo.RolePermissions rp
        WHERE rp.RoleId = @RoleId
          AND NOT EXISTS (
                SELECT 1
                FROM @Permissions selected
                INNER JOIN dbo.Permissions p ON p.Code = selected.Code
                WHERE p.Id = rp.PermissionId
          );

        INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
        SELECT @RoleId, p.Id, 1
        FROM @Permissions selected
        INNER JOIN dbo.Permissions p ON p.Code = selected.Code
        WHERE NOT EXISTS (
            SELECT 1 FROM dbo.RolePermissions existing
            WHERE existing.RoleId = @RoleId AND existing.PermissionId = p.Id
        );

        COMMIT TRANSACTION;

        SELECT r.Id,
               r.Code,
               r.Name,
               r.Description,
               r.IsSystem,
               r.IsActive,
               COUNT(DISTINCT su.Id) AS UserCount,
               ISNULL(STUFF((
                    SELECT ',' + p.Code
                    FROM dbo.RolePermissions rp
                    INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                    WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1
                    ORDER BY p.DisplayOrder
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
        FROM dbo.Roles r
        LEFT JOIN dbo.StaffUsers su ON su.RoleId = r.Id
        WHERE r.Id = @RoleId
        GROUP BY r.Id, r.Code, r.Name, r.Description, r.IsSystem, r.IsActive;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

        // Lists every staff user with the role name, a HasPin flag taken from whether PinHash is
        // NULL, and two outlet lists. The ids are sorted numerically, joined with ',' and stripped
        // of one leading character. The 'Name (Code)' entries are sorted by name, joined with ', '
        // and stripped of two. Because the two lists use different orders, their positions need
        // not line up. Active users come first, then by name.
        migrationBuilder.Sql(GetStaffUsersSql);

        // Id 0 inserts a staff user and any other Id updates one. From OutletIds only values that
        // convert to int are kept, de-duplicated, so '3,5,x,3' becomes {3, 5}. Links outside that
        // set are deleted, and missing ones are added only for ids present in dbo.Outlets. A
        // non-blank PIN is stored as the SHA2_256 hash of its nvarchar bytes. A blank or NULL PIN
        // leaves the hash NULL on insert and keeps the stored hash on update. The saved user is
        // returned after COMMIT in the list's shape.
        migrationBuilder.Sql(UpsertStaffUserSql);
    }

    /// <summary>
    /// Procedures are dropped before the tables they read. IF EXISTS lets this run even if Up
    /// stopped part way, and the tables are dropped whether or not they existed before Up ran.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertStaffUser;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetStaffUsers;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertRole;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetRoles;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetPermissions;");
        // StaffUserOutlets goes first because it references StaffUsers. dbo.Outlets, which it also
        // references, is left in place.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.StaffUserOutlets;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.StaffUsers;");
        // RolePermissions must be gone before Roles and Permissions, which its foreign keys
        // reference; StaffUsers, which also references Roles, is already dropped.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.RolePermissions;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.Roles;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.Permissions;");
    }
}
