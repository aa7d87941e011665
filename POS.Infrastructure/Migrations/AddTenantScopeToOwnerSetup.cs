/*
 * Scopes owner-admin data to a client tenant. It adds a nullable ClientTenantId to Outlets and
 * StaffUsers, then redefines the owner-admin procedures for outlets, dining tables, menus, staff,
 * login, sessions and the dashboard. In the procedures that take @ClientTenantId, NULL disables
 * the tenant filter, and a value limits reads and writes to that client's rows; menus and tables
 * are checked through their outlet. The write procedures run under XACT_ABORT in an explicit
 * transaction and roll back in CATCH before rethrowing. A row of another tenant is treated as
 * missing, and updates, deletes and the menu-assignment procedures then raise an error numbered
 * 51010 to 51014. Three procedure texts are kept as internal constants so another migration can
 * reapply them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <inheritdoc />
[DbContext(typeof(PosDbContext))]
[Migration("20260501103000_AddTenantScopeToOwnerSetup")]
public class AddTenantScopeToOwnerSetup : Migration
{
    /// <summary>
    /// AddStaffLoginUserName's Down restores this definition.
    /// </summary>
    internal const string GetStaffUsersSql = """
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetStaffUsers
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    SELECT su.Id, su.FullName, su.PhoneNumber, su.Email, su.RoleId, r.Name AS RoleName, su.IsActive,
                           CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
                           CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
                           ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                                FROM dbo.StaffUserOutlets suo
                                INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                                WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                                ORDER BY suo.OutletId
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                           ISNULL(STUFF((SELECT ', ' + o.Name + ' (' + o.Code + ')'
                                FROM dbo.StaffUserOutlets suo
                                INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                                WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                                ORDER BY o.Name
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, ''), '') AS OutletNames
                    FROM dbo.StaffUsers su
                    INNER JOIN dbo.Roles r ON r.Id = su.RoleId
                    WHERE @ClientTenantId IS NULL OR su.ClientTenantId = @ClientTenantId
                    ORDER BY su.IsActive DESC, su.FullName;
                END TRY
                BEGIN CATCH
                    THROW;
                END CATCH
            END
            """;

    /// <summary>
    /// AddStaffLoginUserName's Down restores this definition.
    /// </summary>
    internal const string UpsertStaffUserSql = """
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertStaffUser
                @Id int,
                @FullName nvarchar(120),
                @PhoneNumber nvarchar(20),
                @Email nvarchar(120),
                @Password nvarchar(120) = NULL,
                @Pin nvarchar(12) = NULL,
                @RoleId int,
                @IsActive bit,
                @OutletIds nvarchar(max),
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    DECLARE @StaffUserId int = @Id;
                    DECLARE @CleanPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@Password, ''))), '');
                    DECLARE @CleanPin nvarchar(12) = NULLIF(LTRIM(RTRIM(ISNULL(@Pin, ''))), '');
                    DECLARE @Outlets TABLE (OutletId int NOT NULL PRIMARY KEY);

                    INSERT INTO @Outlets (OutletId)
                    SELECT DISTINCT TRY_CONVERT(int, value)
                    FROM STRING_SPLIT(ISNULL(@OutletIds, ''), ',') AS split
                    INNER JOIN dbo.Outlets o ON o.Id = TRY_CONVERT(int, split.value)
                    WHERE TRY_CONVERT(int, split.value) IS NOT NULL
                      AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                    IF @StaffUserId = 0
                    BEGIN
                        INSERT INTO dbo.StaffUsers (FullName, PhoneNumber, Email, PasswordHash, PinHash, RoleId, IsActive, ClientTenantId)
                        VALUES (LTRIM(RTRIM(@FullName)), LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))), LTRIM(RTRIM(ISNULL(@Email, ''))),
                                CASE WHEN @CleanPassword IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                                CASE WHEN @CleanPin IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                                @RoleId, @IsActive, @ClientTenantId);
                        SET @StaffUserId = SCOPE_IDENTITY();
                    END
                    ELSE
                    BEGIN
                        UPDATE dbo.StaffUsers
                        SET FullName = LTRIM(RTRIM(@FullName)), PhoneNumber = LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))), Email = LTRIM(RTRIM(ISNULL(@Email, ''))),
                            PasswordHash = CASE WHEN @CleanPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                            PinHash = CASE WHEN @CleanPin IS NULL THEN PinHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                            RoleId = @RoleId, IsActive = @IsActive, ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId), UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @StaffUserId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

                        IF @@ROWCOUNT = 0
                            THROW 51014, 'Staff user was not found for this client.', 1;
                    END

                    DELETE suo
                    FROM dbo.StaffUserOutlets suo
                    WHERE suo.StaffUserId = @StaffUserId
                      AND NOT EXISTS (SELECT 1 FROM @Outlets selected WHERE selected.OutletId = suo.OutletId);

                    INSERT INTO dbo.StaffUserOutlets (StaffUserId, OutletId)
                    SELECT @StaffUserId, selected.OutletId
                    FROM @Outlets selected
                    WHERE NOT EXISTS (SELECT 1 FROM dbo.StaffUserOutlets existing WHERE existing.StaffUserId = @StaffUserId AND existing.OutletId = selected.OutletId);

                    COMMIT TRANSACTION;

                    SELECT su.Id, su.FullName, su.PhoneNumber, su.Email, su.RoleId, r.Name AS RoleName, su.IsActive,
                           CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
                           CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
                           ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                                FROM dbo.StaffUserOutlets suo
                                INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                                WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                                ORDER BY suo.OutletId
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                           ISNULL(STUFF((SELECT ', ' + o.Name + ' (' + o.Code + ')'
                                FROM dbo.StaffUserOutlets suo
                                INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                                WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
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
    /// AddStaffLoginUserName's Down restores this definition.
    /// </summary>
    internal const string AuthLoginSql = """
            CREATE OR ALTER PROCEDURE dbo.usp_Auth_Login
                @UserName nvarchar(80),
                @Password nvarchar(120),
                @SessionTokenHash nvarchar(64),
                @ExpiresAt datetime2
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    DECLARE @AuthUserId int = NULL;
                    DECLARE @StaffUserId int = NULL;
                    DECLARE @CleanUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@UserName)));
                    DECLARE @CleanSecret nvarchar(120) = ISNULL(@Password, '');

                    SELECT TOP (1) @AuthUserId = Id
                    FROM dbo.AuthUsers
                    WHERE LOWER(UserName) = @CleanUserName
                      AND IsActive = 1
                      AND PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanSecret));

                    IF @AuthUserId IS NULL
                    BEGIN
                        SELECT TOP (1) @StaffUserId = su.Id
                        FROM dbo.StaffUsers su
                        WHERE su.IsActive = 1
                          AND (LOWER(su.PhoneNumber) = @CleanUserName OR LOWER(su.Email) = @CleanUserName)
                          AND (
                                su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanSecret))
                             OR su.PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanSecret))
                          );
                    END

                    IF @AuthUserId IS NULL AND @StaffUserId IS NULL
                    BEGIN
                        COMMIT TRANSACTION;
                        SELECT CAST(0 AS bit) AS IsSuccess, CAST('Invalid user name or password.' AS nvarchar(250)) AS Message,
                               CAST(NULL AS datetime2) AS ExpiresAt, CAST(NULL AS int) AS UserId, CAST(NULL AS int) AS StaffUserId,
                               CAST(NULL AS int) AS ClientTenantId, CAST('' AS nvarchar(80)) AS UserName, CAST('' AS nvarchar(120)) AS DisplayName,
                               CAST('' AS nvarchar(40)) AS RoleCode, CAST('' AS nvarchar(80)) AS RoleName, CAST('' AS nvarchar(40)) AS UserType,
                               CAST('' AS nvarchar(max)) AS OutletIds, CAST('' AS nvarchar(max)) AS PermissionCodes;
                        RETURN;
                    END

                    INSERT INTO dbo.AuthSessions (TokenHash, AuthUserId, StaffUserId, ExpiresAt)
                    VALUES (@SessionTokenHash, @AuthUserId, @StaffUserId, @ExpiresAt);

                    COMMIT TRANSACTION;

                    IF @AuthUserId IS NOT NULL
                    BEGIN
                        SELECT CAST(1 AS bit) AS IsSuccess, CAST('Login successful.' AS nvarchar(250)) AS Message, @ExpiresAt AS ExpiresAt,
                               au.Id AS UserId, CAST(NULL AS int) AS StaffUserId, au.ClientTenantId, au.UserName, au.DisplayName,
                               au.RoleCode, au.RoleName, au.UserType, CAST('' AS nvarchar(max)) AS OutletIds,
                               CAST('*' AS nvarchar(max)) AS PermissionCodes
                        FROM dbo.AuthUsers au
                        WHERE au.Id = @AuthUserId;
                        RETURN;
                    END

                    SELECT CAST(1 AS bit) AS IsSuccess, CAST('Login successful.' AS nvarchar(250)) AS Message, @ExpiresAt AS ExpiresAt,
                           su.Id AS UserId, su.Id AS StaffUserId, su.ClientTenantId,
                           COALESCE(NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
                           su.FullName AS DisplayName, r.Code AS RoleCode, r.Name AS RoleName, CAST('Staff' AS nvarchar(40)) AS UserType,
                           ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                                FROM dbo.StaffUserOutlets suo
                                INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                                WHERE suo.StaffUserId = su.Id AND (su.ClientTenantId IS NULL OR o.ClientTenantId = su.ClientTenantId)
                                ORDER BY suo.OutletId
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                           ISNULL(STUFF((SELECT ',' + p.Code
                                FROM dbo.RolePermissions rp
                                INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                                WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1 AND p.IsActive = 1
                                ORDER BY p.Code
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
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

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both columns are added as nullable, so existing outlets and staff users keep NULL. They
        // are listed only when a procedure is called with a NULL @ClientTenantId, because a
        // non-NULL filter never matches them. The COL_LENGTH and sys.indexes guards let the batch
        // run again without error. With suppressTransaction: false, each batch of this Up runs
        // inside the transaction the migrator opens for the migration, so a failure in a later
        // procedure also undoes these columns.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Outlets', 'ClientTenantId') IS NULL
                ALTER TABLE dbo.Outlets ADD ClientTenantId int NULL;
            IF COL_LENGTH('dbo.StaffUsers', 'ClientTenantId') IS NULL
                ALTER TABLE dbo.StaffUsers ADD ClientTenantId int NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Outlets_ClientTenantId' AND object_id = OBJECT_ID('dbo.Outlets'))
                CREATE INDEX IX_Outlets_ClientTenantId ON dbo.Outlets(ClientTenantId);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_ClientTenantId' AND object_id = OBJECT_ID('dbo.StaffUsers'))
                CREATE INDEX IX_StaffUsers_ClientTenantId ON dbo.StaffUsers(ClientTenantId);
            """, suppressTransaction: false);

        // With a NULL tenant, every outlet is returned. TableCount is COUNT(dt.Id) over a LEFT
        // JOIN, so an outlet with no dining tables still appears, with 0 rather than 1. A NULL
        // City or State becomes an empty string. Every outlet column in the SELECT also sits in
        // GROUP BY because the aggregate needs it, so a column added to one must be added to the
        // other. Results are ordered by Name, and the read uses the same begin-and-commit pattern
        // as the writes.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    SELECT o.Id, o.Code, o.Name, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State, o.IsActive, COUNT(dt.Id) AS TableCount
                    FROM dbo.Outlets o
                    LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
                    WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
                    GROUP BY o.Id, o.Code, o.Name, o.City, o.State, o.IsActive
                    ORDER BY o.Name;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // An Id of 0 inserts a new outlet tagged with @ClientTenantId, which may be NULL, and
        // reads the new Id back through SCOPE_IDENTITY. Any other Id is updated only when the
        // outlet already belongs to the given tenant. COALESCE keeps the stored tenant when the
        // caller passes NULL, so an unscoped caller never clears it. Zero affected rows, whether
        // the Id is unknown or belongs to another client, raise 51010. Code, Name, City and State
        // are stored as passed, without trimming. The result row is selected before COMMIT and has
        // the same shape as usp_OwnerAdmin_GetOutlets.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
                @Id int,
                @Code nvarchar(30),
                @Name nvarchar(140),
                @City nvarchar(80),
                @State nvarchar(80),
                @IsActive bit,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF @Id = 0
                    BEGIN
                        INSERT INTO dbo.Outlets (Code, Name, City, State, IsActive, ClientTenantId, CreatedAt, UpdatedAt)
                        VALUES (@Code, @Name, @City, @State, @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME());
                        SET @Id = CONVERT(int, SCOPE_IDENTITY());
                    END
                    ELSE
                    BEGIN
                        UPDATE dbo.Outlets
                        SET Code = @Code,
                            Name = @Name,
                            City = @City,
                            State = @State,
                            IsActive = @IsActive,
                            ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @Id
                          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

                        IF @@ROWCOUNT = 0
                            THROW 51010, 'Outlet was not found for this client.', 1;
                    END

                    SELECT o.Id, o.Code, o.Name, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State, o.IsActive, COUNT(dt.Id) AS TableCount
                    FROM dbo.Outlets o
                    LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
                    WHERE o.Id = @Id
                    GROUP BY o.Id, o.Code, o.Name, o.City, o.State, o.IsActive;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // Only tables whose outlet belongs to the tenant are returned; an outlet of another client
        // gives an empty result, not an error. Status is stored as a number and translated here: 1
        // is Running, 2 is Running KOT, 3 is Printed, 4 is Paid, and 0 or any other value is
        // Blank. The same CASE appears in usp_OwnerAdmin_UpsertDiningTable, so the two must change
        // together. Rows are sorted by Section and then by Code as text, so within one section
        // 'A-10' comes before 'A-2'.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetDiningTables
                @OutletId int,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    SELECT dt.Id, dt.OutletId, dt.Code, dt.Section, dt.IsActive,
                           CASE dt.Status WHEN 1 THEN 'Running' WHEN 2 THEN 'Running KOT' WHEN 3 THEN 'Printed' WHEN 4 THEN 'Paid' ELSE 'Blank' END AS Status
                    FROM dbo.DiningTables dt
                    INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId
                    WHERE dt.OutletId = @OutletId
                      AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                    ORDER BY dt.Section, dt.Code;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // The outlet is checked first (51011). A NULL or non-positive @TableCount becomes 1, and
        // @Section is trimmed. With an Id of 0, numbering resumes after the highest numeric suffix
        // among Section-N codes in that outlet and section; MAX skips suffixes that are not
        // numbers. For example, section 'AC' with AC-1 and AC-3 gives a next number of 4, and
        // @TableCount 2 creates AC-4 and AC-5. If AC-4 already exists in any outlet, the inner
        // loop skips to AC-5 and then AC-6. The lowest new Id is returned. Updates change the
        // outlet, section and IsActive but keep the Code.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertDiningTable
                @Id int,
                @OutletId int,
                @Code nvarchar(20) = NULL,
                @Section nvarchar(60),
                @TableCount int = 1,
                @IsActive bit,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
                        THROW 51011, 'Outlet was not found for this client.', 1;

                    SET @Section = LTRIM(RTRIM(@Section));
                    SET @TableCount = CASE WHEN ISNULL(@TableCount, 0) <= 0 THEN 1 ELSE @TableCount END;

                    IF @Id = 0
                    BEGIN
                        DECLARE @CreatedIds TABLE (Id int NOT NULL);
                        DECLARE @Index int = 1;
                        DECLARE @NextNumber int = ISNULL((
                            SELECT MAX(TRY_CONVERT(int, REPLACE(Code, @Section + '-', '')))
                            FROM dbo.DiningTables
                            WHERE OutletId = @OutletId AND Section = @Section AND Code LIKE @Section + '-%'
                        ), 0) + 1;

                        WHILE @Index <= @TableCount
                        BEGIN
                            DECLARE @GeneratedCode nvarchar(max) = CONCAT(@Section, '-', @NextNumber);
                            WHILE EXISTS (SELECT 1 FROM dbo.DiningTables WHERE Code = @GeneratedCode)
                            BEGIN
                                SET @NextNumber += 1;
                                SET @GeneratedCode = CONCAT(@Section, '-', @NextNumber);
                            END

                            INSERT INTO dbo.DiningTables (OutletId, Code, Section, Status, IsActive, CreatedAt, UpdatedAt)
                            OUTPUT INSERTED.Id INTO @CreatedIds
                            VALUES (@OutletId, @GeneratedCode, @Section, 0, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());

                            SET @NextNumber += 1;
                            SET @Index += 1;
                        END
                        SELECT TOP (1) @Id = Id FROM @CreatedIds ORDER BY Id;
                    END
                    ELSE
                    BEGIN
                        UPDATE dt
                        SET OutletId = @OutletId, Section = @Section, IsActive = @IsActive, UpdatedAt = SYSUTCDATETIME()
                        FROM dbo.DiningTables dt
                        INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId
                        WHERE dt.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                        IF @@ROWCOUNT = 0
                            THROW 51012, 'Table was not found for this client.', 1;
                    END

                    SELECT dt.Id, dt.OutletId, dt.Code, dt.Section, dt.IsActive,
                           CASE dt.Status WHEN 1 THEN 'Running' WHEN 2 THEN 'Running KOT' WHEN 3 THEN 'Printed' WHEN 4 THEN 'Paid' ELSE 'Blank' END AS Status
                    FROM dbo.DiningTables dt
                    WHERE dt.Id = @Id;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // Raises 51001 when the table appears in any TableOrders row, so a table with order
        // history stays in place. That check runs before the tenant check. The DELETE joins the
        // outlet so that it removes only a table of the given tenant. Zero deleted rows raise
        // 51012, which also covers an unknown Id. Both throws happen inside the transaction, and
        // XACT_ABORT with the CATCH rollback leaves no partial change.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteDiningTable
                @Id int,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF EXISTS (SELECT 1 FROM dbo.TableOrders WHERE DiningTableId = @Id)
                        THROW 51001, 'This table already has order history and cannot be deleted.', 1;

                    DELETE dt
                    FROM dbo.DiningTables dt
                    INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId
                    WHERE dt.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                    IF @@ROWCOUNT = 0
                        THROW 51012, 'Table was not found for this client.', 1;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // Categories and products are joined side by side, so each menu row is multiplied: 3
        // active categories and 4 available products give 12 joined rows. COUNT(DISTINCT) brings
        // that back to 3 and 4, where a plain COUNT would report 12 for both. Inactive category
        // links and unavailable products are not counted, and a menu with none shows 0. An outlet
        // of another tenant returns no rows. Menus are ordered by ServiceMode, then Name.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenus
                @OutletId int,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive,
                           COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
                    FROM dbo.Menus m
                    INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                    LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
                    LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
                    WHERE m.OutletId = @OutletId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                    GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive
                    ORDER BY m.ServiceMode, m.Name;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // The target outlet must belong to the tenant (51011) before anything is written. On
        // update, the join also checks the menu's current outlet against the tenant. A menu can
        // therefore move between outlets only when both match the same @ClientTenantId, or when no
        // tenant is given. An unknown or foreign menu Id raises 51013. ActiveFrom and ActiveTo are
        // stored as passed, NULL included. The returned row uses the same DISTINCT counts as
        // usp_OwnerAdmin_GetMenus, so a new menu reports 0 categories and 0 products.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertMenu
                @Id int,
                @OutletId int,
                @Name nvarchar(140),
                @ServiceMode nvarchar(30),
                @ActiveFrom datetime2 = NULL,
                @ActiveTo datetime2 = NULL,
                @IsActive bit,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
                        THROW 51011, 'Outlet was not found for this client.', 1;

                    IF @Id = 0
                    BEGIN
                        INSERT INTO dbo.Menus (OutletId, Name, ServiceMode, ActiveFrom, ActiveTo, IsActive, CreatedAt, UpdatedAt)
                        VALUES (@OutletId, @Name, @ServiceMode, @ActiveFrom, @ActiveTo, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());
                        SET @Id = CONVERT(int, SCOPE_IDENTITY());
                    END
                    ELSE
                    BEGIN
                        UPDATE m
                        SET OutletId = @OutletId, Name = @Name, ServiceMode = @ServiceMode, ActiveFrom = @ActiveFrom, ActiveTo = @ActiveTo, IsActive = @IsActive, UpdatedAt = SYSUTCDATETIME()
                        FROM dbo.Menus m
                        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                        WHERE m.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                        IF @@ROWCOUNT = 0
                            THROW 51013, 'Catalog was not found for this client.', 1;
                    END

                    SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive,
                           COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
                    FROM dbo.Menus m
                    INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                    LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
                    LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
                    WHERE m.Id = @Id
                    GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // The join limits the delete to a menu whose outlet belongs to the tenant. Zero deleted
        // rows, for an unknown or foreign Id, raise 51013 and roll the transaction back. Unlike
        // usp_OwnerAdmin_DeleteDiningTable, this procedure makes no order-history check.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteMenu
                @Id int,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    DELETE m
                    FROM dbo.Menus m
                    INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                    WHERE m.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                    IF @@ROWCOUNT = 0
                        THROW 51013, 'Catalog was not found for this client.', 1;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // Returns two result sets in a fixed order, the menu's category links first and then its
        // product links, so a caller must read them in that order. Both sets include inactive or
        // unavailable links, unlike the counts in usp_OwnerAdmin_GetMenus. The tenant check is
        // made on the menu through its outlet (51013). CategoryName in the product set is the
        // product's own category, which need not be one of the menu's linked categories. Each set
        // is sorted by DisplayOrder, then by name.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenuAssignments
                @MenuId int,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF NOT EXISTS (
                        SELECT 1
                        FROM dbo.Menus m
                        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                        WHERE m.Id = @MenuId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                    )
                        THROW 51013, 'Catalog was not found for this client.', 1;

                    SELECT mc.Id, mc.CategoryId, c.Name AS CategoryName, mc.DisplayOrder, mc.IsActive
                    FROM dbo.MenuCategories mc
                    INNER JOIN dbo.Categories c ON c.Id = mc.CategoryId
                    WHERE mc.MenuId = @MenuId
                    ORDER BY mc.DisplayOrder, c.Name;

                    SELECT mp.Id, mp.ProductId, p.Name AS ProductName, c.Name AS CategoryName, p.SellingPrice, mp.PriceOverride, mp.DisplayOrder, mp.IsAvailable
                    FROM dbo.MenuProducts mp
                    INNER JOIN dbo.Products p ON p.Id = mp.ProductId
                    INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
                    WHERE mp.MenuId = @MenuId
                    ORDER BY mp.DisplayOrder, p.Name;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // Replaces the menu's links rather than merging them: both link tables are emptied for the
        // menu and refilled from the lists. Tokens that do not convert to int are dropped and
        // repeats collapse, so '3, 1,x,3' yields {1, 3}. DisplayOrder follows ascending id, not
        // list order, so 1 gets 1 and 3 gets 2. Every refilled link is active or available and
        // PriceOverride returns to NULL, so earlier overrides and ordering are lost. A NULL or
        // empty list clears that side.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveMenuAssignments
                @MenuId int,
                @CategoryIds nvarchar(max),
                @ProductIds nvarchar(max),
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF NOT EXISTS (
                        SELECT 1
                        FROM dbo.Menus m
                        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                        WHERE m.Id = @MenuId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                    )
                        THROW 51013, 'Catalog was not found for this client.', 1;

                    DECLARE @Categories TABLE (CategoryId int NOT NULL PRIMARY KEY);
                    DECLARE @Products TABLE (ProductId int NOT NULL PRIMARY KEY);

                    INSERT INTO @Categories (CategoryId)
                    SELECT DISTINCT TRY_CONVERT(int, value)
                    FROM STRING_SPLIT(ISNULL(@CategoryIds, ''), ',')
                    WHERE TRY_CONVERT(int, value) IS NOT NULL;

                    INSERT INTO @Products (ProductId)
                    SELECT DISTINCT TRY_CONVERT(int, value)
                    FROM STRING_SPLIT(ISNULL(@ProductIds, ''), ',')
                    WHERE TRY_CONVERT(int, value) IS NOT NULL;

                    DELETE FROM dbo.MenuCategories WHERE MenuId = @MenuId;
                    DELETE FROM dbo.MenuProducts WHERE MenuId = @MenuId;

                    INSERT INTO dbo.MenuCategories (MenuId, CategoryId, DisplayOrder, IsActive)
                    SELECT @MenuId, CategoryId, ROW_NUMBER() OVER (ORDER BY CategoryId), 1
                    FROM @Categories;

                    INSERT INTO dbo.MenuProducts (MenuId, ProductId, PriceOverride, DisplayOrder, IsAvailable)
                    SELECT @MenuId, ProductId, NULL, ROW_NUMBER() OVER (ORDER BY ProductId), 1
                    FROM @Products;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // GetStaffUsersSql reports HasPin and HasPassword flags instead of the hashes. OutletIds
        // and OutletNames are built with FOR XML PATH; the TYPE and .value step returns names with
        // characters such as & unescaped, and STUFF strips the leading separator, one character
        // for ',' and two for ', '. Only outlets of the tenant appear. For example, links to
        // outlet 7 'Main' (M1) and outlet 2 'Annex' (A1) give '2,7' and 'Annex (A1), Main (M1)'. A
        // user with no matching links gets empty strings through ISNULL. Active users come first,
        // then users are sorted by FullName.
        migrationBuilder.Sql(GetStaffUsersSql, suppressTransaction: false);

        // UpsertStaffUserSql keeps only ids that parse as int and name an outlet of the tenant, so
        // an outlet id of another client is dropped without an error. A blank password or PIN
        // stores NULL on insert and keeps the old hash on update. The update matches only a user
        // of the tenant; otherwise it raises 51014. Links are synced, not rebuilt: links missing
        // from the filtered set are deleted and new ones are inserted, so unchanged links keep
        // their rows. The result has the same shape as GetStaffUsersSql and is read after COMMIT.
        migrationBuilder.Sql(UpsertStaffUserSql, suppressTransaction: false);

        // Existence within the tenant is checked first (51014), which is why the later DELETE
        // statements can filter on Id alone. Sessions are deleted first, so session lookups for
        // this user stop returning anything. Outlet links follow, then the user row, so the rows
        // that point at the staff user are removed before it. All three steps run in one
        // transaction, so a failure in any step leaves all three tables as they were.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteStaffUser
                @Id int,
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF NOT EXISTS (SELECT 1 FROM dbo.StaffUsers WHERE Id = @Id AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
                        THROW 51014, 'Staff user was not found for this client.', 1;

                    DELETE FROM dbo.AuthSessions WHERE StaffUserId = @Id;
                    DELETE FROM dbo.StaffUserOutlets WHERE StaffUserId = @Id;
                    DELETE FROM dbo.StaffUsers WHERE Id = @Id;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // AuthLoginSql tries AuthUsers first, matching the trimmed lower-case user name, IsActive,
        // and an SHA2_256 hash of the password as passed. Only when none matches does it try
        // active staff whose phone or email equals the name and whose PIN or password hash
        // matches. A failed login commits without writing and returns one row with IsSuccess 0 and
        // the same columns as a success. A success stores the caller's token hash with exactly one
        // of the two user ids. Auth users get PermissionCodes '*' and empty OutletIds. Staff get
        // their role's allowed active codes and tenant outlets, and their UserName falls back from
        // phone to email to FullName.
        migrationBuilder.Sql(AuthLoginSql, suppressTransaction: false);

        // Picks the newest session, by highest Id, for a token hash that is neither revoked nor
        // expired against UTC time. An auth user must still be active, and a staff user must be
        // active with an active role; otherwise the result set is empty. When no session matches,
        // neither SELECT runs and the procedure returns no result set at all, so a caller must
        // handle both an empty set and a missing one. The columns repeat the success row of
        // AuthLoginSql without IsSuccess, Message and ExpiresAt, so the two must change together.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_Auth_GetSessionUser
                @SessionTokenHash nvarchar(64)
            AS
            BEGIN
                SET NOCOUNT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    DECLARE @AuthUserId int = NULL;
                    DECLARE @StaffUserId int = NULL;

                    SELECT TOP (1) @AuthUserId = AuthUserId, @StaffUserId = StaffUserId
                    FROM dbo.AuthSessions
                    WHERE TokenHash = @SessionTokenHash AND RevokedAt IS NULL AND ExpiresAt > SYSUTCDATETIME()
                    ORDER BY Id DESC;

                    IF @AuthUserId IS NOT NULL
                    BEGIN
                        SELECT au.Id AS UserId, CAST(NULL AS int) AS StaffUserId, au.ClientTenantId, au.UserName, au.DisplayName,
                               au.RoleCode, au.RoleName, au.UserType, CAST('' AS nvarchar(max)) AS OutletIds,
                               CAST('*' AS nvarchar(max)) AS PermissionCodes
                        FROM dbo.AuthUsers au
                        WHERE au.Id = @AuthUserId AND au.IsActive = 1;
                        RETURN;
                    END

                    IF @StaffUserId IS NOT NULL
                    BEGIN
                        SELECT su.Id AS UserId, su.Id AS StaffUserId, su.ClientTenantId,
                               COALESCE(NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
                               su.FullName AS DisplayName, r.Code AS RoleCode, r.Name AS RoleName, CAST('Staff' AS nvarchar(40)) AS UserType,
                               ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                                    FROM dbo.StaffUserOutlets suo
                                    INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                                    WHERE suo.StaffUserId = su.Id AND (su.ClientTenantId IS NULL OR o.ClientTenantId = su.ClientTenantId)
                                    ORDER BY suo.OutletId
                                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                               ISNULL(STUFF((SELECT ',' + p.Code
                                    FROM dbo.RolePermissions rp
                                    INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                                    WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1 AND p.IsActive = 1
                                    ORDER BY p.Code
                                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
                        FROM dbo.StaffUsers su
                        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
                        WHERE su.Id = @StaffUserId AND su.IsActive = 1 AND r.IsActive = 1;
                    END
                END TRY
                BEGIN CATCH
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);

        // Returns one row. Sales and order counts split invoices by ServiceMode into 'Dine In',
        // 'Delivery', and 'Take Away' together with 'Pick Up'; other modes count only in the
        // totals. ISNULL makes each sum 0 when no invoices exist, and COUNT already gives 0. The
        // outlet and table counts take @ClientTenantId in their subqueries. RunningTables counts
        // statuses 1 to 3, shown elsewhere as Running, Running KOT and Printed, so Paid and Blank
        // tables are left out.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetDashboard
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    SELECT
                        ISNULL(SUM(i.GrandTotal), 0) AS TotalSales,
                        ISNULL(SUM(CASE WHEN i.ServiceMode = 'Dine In' THEN i.GrandTotal ELSE 0 END), 0) AS DineInSales,
                        ISNULL(SUM(CASE WHEN i.ServiceMode = 'Delivery' THEN i.GrandTotal ELSE 0 END), 0) AS DeliverySales,
                        ISNULL(SUM(CASE WHEN i.ServiceMode IN ('Take Away', 'Pick Up') THEN i.GrandTotal ELSE 0 END), 0) AS TakeAwaySales,
                        COUNT(i.Id) AS TotalOrders,
                        ISNULL(SUM(CASE WHEN i.ServiceMode = 'Dine In' THEN 1 ELSE 0 END), 0) AS DineInOrders,
                        ISNULL(SUM(CASE WHEN i.ServiceMode = 'Delivery' THEN 1 ELSE 0 END), 0) AS DeliveryOrders,
                        ISNULL(SUM(CASE WHEN i.ServiceMode IN ('Take Away', 'Pick Up') THEN 1 ELSE 0 END), 0) AS TakeAwayOrders,
                        (SELECT COUNT(*) FROM dbo.Outlets WHERE IsActive = 1 AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)) AS ActiveOutlets,
                        (SELECT COUNT(*) FROM dbo.DiningTables dt INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId WHERE dt.IsActive = 1 AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)) AS ActiveTables,
                        (SELECT COUNT(*) FROM dbo.DiningTables dt INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId WHERE dt.Status IN (1,2,3) AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)) AS RunningTables,
                        ISNULL(SUM(i.Tax), 0) AS Taxes,
                        ISNULL(SUM(i.Discount), 0) AS Discounts
                    FROM dbo.Invoices i;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """, suppressTransaction: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
