/*
 * Adds a nullable PasswordHash column to dbo.StaffUsers and redefines three stored procedures so
 * that staff can sign in with a password as well as a PIN. Up adds the column first, because SQL
 * Server rejects a procedure that names an unknown column of a table that already exists. It then
 * replaces the staff list, the staff upsert and the login procedure. Down puts back earlier
 * procedure bodies, held as constants on other migration classes, and then drops the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The attributes bind this migration to PosDbContext, and the timestamp prefix of the migration id
/// places it in EF Core's apply order.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260501090000_AddStaffPasswordLogin")]
public class AddStaffPasswordLogin : Migration
{
    /// <summary>
    /// The statements run in the order written, so the column exists before any procedure that
    /// reads or writes it is created.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // COL_LENGTH returns NULL only when the column is missing, so the ALTER is skipped if it
        // has already run. varbinary(32) fits the 32-byte SHA2_256 digest. Existing rows get NULL,
        // which the procedures below treat as having no password.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.StaffUsers', 'PasswordHash') IS NULL
BEGIN
    ALTER TABLE dbo.StaffUsers ADD PasswordHash varbinary(32) NULL;
END
""");

        // HasPin and HasPassword report only whether a hash is stored, never the hash itself. Each
        // FOR XML PATH subquery joins its rows into one string, and STUFF removes the leading
        // separator. For example, outlets 7 and 3 become ",3,7", which STUFF(…,1,1,'') turns into
        // "3,7". Names are joined with ", ", so two characters are removed. ISNULL turns a staff
        // member with no outlets into ''. Active staff sort first, then by full name.
        migrationBuilder.Sql("""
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
               CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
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
""");

        // @Id = 0 inserts a new row and takes its key from SCOPE_IDENTITY; any other value updates
        // that row. A null or whitespace-only password or PIN becomes NULL. On insert this stores
        // no hash, and on update the CASE keeps the stored hash, so a blank field leaves that
        // secret unchanged. Secrets are hashed as SHA2_256 over the nvarchar bytes, the same
        // expression the login procedure compares against. @OutletIds is split on commas, with
        // non-numeric parts dropped and duplicates removed, so "5,x,5,9" yields 5 and 9. Links not
        // in that set are deleted, and missing ones are inserted only for ids found in
        // dbo.Outlets. XACT_ABORT and the CATCH rollback undo every step if one fails. The saved
        // row is returned after commit, in the same columns as the list procedure.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertStaffUser
    @Id int,
    @FullName nvarchar(120),
    @PhoneNumber nvarchar(20),
    @Email nvarchar(120),
    @Password nvarchar(120) = NULL,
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
        DECLARE @CleanPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@Password, ''))), '');
        DECLARE @CleanPin nvarchar(12) = NULLIF(LTRIM(RTRIM(ISNULL(@Pin, ''))), '');
        DECLARE @Outlets TABLE (OutletId int NOT NULL PRIMARY KEY);

        INSERT INTO @Outlets (OutletId)
        SELECT DISTINCT TRY_CONVERT(int, value)
        FROM STRING_SPLIT(ISNULL(@OutletIds, ''), ',')
        WHERE TRY_CONVERT(int, value) IS NOT NULL;

        IF @StaffUserId = 0
        BEGIN
            INSERT INTO dbo.StaffUsers (FullName, PhoneNumber, Email, PasswordHash, PinHash, RoleId, IsActive)
            VALUES (LTRIM(RTRIM(@FullName)),
                    LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))),
                    LTRIM(RTRIM(ISNULL(@Email, ''))),
                    CASE WHEN @CleanPassword IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                    CASE WHEN @CleanPin IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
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
                PasswordHash = CASE WHEN @CleanPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                PinHash = CASE WHEN @CleanPin IS NULL THEN PinHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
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
               CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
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
""");

        // The user name is trimmed and lowercased; a NULL one matches nothing and the login fails.
        // An AuthUsers match on user name and password hash is tried first. Only when none is
        // found are staff looked up by phone number or email, accepting either the PIN hash or the
        // password hash. On failure the transaction is committed and a single row with IsSuccess 0
        // and empty fields is returned, giving callers the same column set as on success. On
        // success a session row holding the token hash is inserted and committed before the result
        // is selected. AuthUsers get an empty outlet list and the permission code '*'. Staff get
        // their outlet ids and the codes of their role's allowed, active permissions. A staff
        // UserName is the phone number if it is non-empty, otherwise the email, and the full name
        // only when the email is NULL.
        migrationBuilder.Sql("""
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
            SELECT CAST(0 AS bit) AS IsSuccess,
                   CAST('Invalid user name or password.' AS nvarchar(250)) AS Message,
                   CAST(NULL AS datetime2) AS ExpiresAt,
                   CAST(NULL AS int) AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   CAST('' AS nvarchar(80)) AS UserName,
                   CAST('' AS nvarchar(120)) AS DisplayName,
                   CAST('' AS nvarchar(40)) AS RoleCode,
                   CAST('' AS nvarchar(80)) AS RoleName,
                   CAST('' AS nvarchar(40)) AS UserType,
                   CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('' AS nvarchar(max)) AS PermissionCodes;
            RETURN;
        END

        INSERT INTO dbo.AuthSessions (TokenHash, AuthUserId, StaffUserId, ExpiresAt)
        VALUES (@SessionTokenHash, @AuthUserId, @StaffUserId, @ExpiresAt);

        COMMIT TRANSACTION;

        IF @AuthUserId IS NOT NULL
        BEGIN
            SELECT CAST(1 AS bit) AS IsSuccess,
                   CAST('Login successful.' AS nvarchar(250)) AS Message,
                   @ExpiresAt AS ExpiresAt,
                   au.Id AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   au.UserName,
                   au.DisplayName,
                   au.RoleCode,
                   au.RoleName,
                   au.UserType,
                   CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            WHERE au.Id = @AuthUserId;
            RETURN;
        END

        SELECT CAST(1 AS bit) AS IsSuccess,
               CAST('Login successful.' AS nvarchar(250)) AS Message,
               @ExpiresAt AS ExpiresAt,
               su.Id AS UserId,
               su.Id AS StaffUserId,
               COALESCE(NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
               su.FullName AS DisplayName,
               r.Code AS RoleCode,
               r.Name AS RoleName,
               CAST('Staff' AS nvarchar(40)) AS UserType,
               ISNULL(STUFF((
                    SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                    FROM dbo.StaffUserOutlets suo
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY suo.OutletId
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
               ISNULL(STUFF((
                    SELECT ',' + p.Code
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
""");
    }

    /// <summary>
    /// The procedures go back to their earlier forms, which do not read PasswordHash, before the
    /// column is dropped.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Restores the staff list body held by AddOwnerAdminPermissions, which has no HasPassword
        // column.
        migrationBuilder.Sql(AddOwnerAdminPermissions.GetStaffUsersSql);
        // Restores that class's upsert body, which takes no @Password parameter.
        migrationBuilder.Sql(AddOwnerAdminPermissions.UpsertStaffUserSql);
        // Login goes back to the AddAuthentication body.
        migrationBuilder.Sql(AddAuthentication.AuthLoginSql);
        // The drop is guarded by COL_LENGTH, so it is skipped if the column is already gone. It
        // runs after the procedures above have been replaced.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.StaffUsers', 'PasswordHash') IS NOT NULL
BEGIN
    ALTER TABLE dbo.StaffUsers DROP COLUMN PasswordHash;
END
""");
    }
}
