/*
 * Sets up login sessions for two kinds of account: AuthUsers rows with their own password hash,
 * and existing StaffUsers who sign in by phone number or email plus PIN. Up creates the AuthUsers
 * and AuthSessions tables and their indexes, seeds a superadmin account, then adds the login,
 * session lookup and logout procedures. The caller hashes the session token itself. Login stores
 * that hash with an expiry, lookup accepts it only while it is unexpired and unrevoked, and logout
 * stamps RevokedAt. Login and lookup return the same user columns, with PermissionCodes '*' and no
 * outlets for AuthUsers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The AuthSessions foreign key needs StaffUsers to exist. The procedures also read Roles,
/// StaffUserOutlets, RolePermissions and Permissions when they run.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260430110000_AddAuthentication")]
public class AddAuthentication : Migration
{
    /// <summary>
    /// AddStaffPasswordLogin's Down restores this definition.
    /// </summary>
    internal const string AuthLoginSql = @"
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

        SELECT TOP (1) @AuthUserId = Id
        FROM dbo.AuthUsers
        WHERE LOWER(UserName) = @CleanUserName
          AND IsActive = 1
          AND PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Password));

        IF @AuthUserId IS NULL
        BEGIN
            SELECT TOP (1) @StaffUserId = su.Id
            FROM dbo.StaffUsers su
            WHERE su.IsActive = 1
              AND (LOWER(su.PhoneNumber) = @CleanUserName OR LOWER(su.Email) = @CleanUserName)
              AND su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Password));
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
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // PasswordHash is varbinary(32), the exact size of a SHA-256 digest. AuthSessions allows
        // both user columns or neither, but usp_Auth_Login always fills exactly one of them. Both
        // tables are created only when absent.
        migrationBuilder.Sql(@"
IF OBJECT_ID('dbo.AuthUsers', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AuthUsers
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_AuthUsers PRIMARY KEY,
        UserName nvarchar(80) NOT NULL,
        DisplayName nvarchar(120) NOT NULL,
        PasswordHash varbinary(32) NOT NULL,
        RoleCode nvarchar(40) NOT NULL,
        RoleName nvarchar(80) NOT NULL,
        UserType nvarchar(40) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_AuthUsers_IsActive DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_AuthUsers_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL
    );
END

IF OBJECT_ID('dbo.AuthSessions', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AuthSessions
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_AuthSessions PRIMARY KEY,
        TokenHash nvarchar(64) NOT NULL,
        AuthUserId int NULL,
        StaffUserId int NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_AuthSessions_CreatedAt DEFAULT SYSUTCDATETIME(),
        ExpiresAt datetime2 NOT NULL,
        RevokedAt datetime2 NULL,
        CONSTRAINT FK_AuthSessions_AuthUsers_AuthUserId FOREIGN KEY (AuthUserId) REFERENCES dbo.AuthUsers(Id),
        CONSTRAINT FK_AuthSessions_StaffUsers_StaffUserId FOREIGN KEY (StaffUserId) REFERENCES dbo.StaffUsers(Id)
    );
END");

        // UX_AuthSessions_TokenHash lets each token hash belong to one session only, so a repeated
        // hash makes the login INSERT fail and roll back. IX_AuthSessions_Active holds the token,
        // expiry and revocation columns that session lookup filters on.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_AuthUsers_UserName' AND object_id = OBJECT_ID('dbo.AuthUsers'))
    CREATE UNIQUE INDEX UX_AuthUsers_UserName ON dbo.AuthUsers(UserName);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_AuthSessions_TokenHash' AND object_id = OBJECT_ID('dbo.AuthSessions'))
    CREATE UNIQUE INDEX UX_AuthSessions_TokenHash ON dbo.AuthSessions(TokenHash);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuthSessions_Active' AND object_id = OBJECT_ID('dbo.AuthSessions'))
    CREATE INDEX IX_AuthSessions_Active ON dbo.AuthSessions(TokenHash, ExpiresAt, RevokedAt);");

        // Seeds superadmin only when no row has that user name, so re-running Up never overwrites
        // a changed password. The hash is SHA-256 of the literal's nvarchar bytes, the same form
        // usp_Auth_Login compares against.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM dbo.AuthUsers WHERE UserName = 'superadmin')
BEGIN
    INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive)
    VALUES ('superadmin',
            'Super Admin',
            HASHBYTES('SHA2_256', CONVERT(varbinary(max), N'<SUPERADMIN_PASSWORD>')),
            'SuperAdmin',
            'Super Admin',
            'SuperAdmin',
            1);
END");

        // The user name is trimmed and lowercased, so ' Admin ' matches 'admin'. AuthUsers are
        // tried first. Only when none matches is the password compared with a staff PinHash, found
        // by phone or email. A failure commits the empty transaction and returns a row typed like
        // a success. A success inserts the session and commits before the result is read. For
        // staff, outlets 3 and 7 give ',3,7', STUFF cuts this to '3,7', and no rows give ''.
        // UserName is the phone, else the email, else the full name.
        migrationBuilder.Sql(AuthLoginSql);

        // Returns one user row for a live session, or no rows, which callers must treat as not
        // signed in. A session counts only while RevokedAt is NULL and ExpiresAt is later than
        // SYSUTCDATETIME(), so the expiry given at login must be UTC. The account is checked again
        // here: an inactive AuthUser, staff user or role gives no row even while the session is
        // live. Staff columns are built the same way as at login.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_Auth_GetSessionUser
    @SessionTokenHash nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        DECLARE @AuthUserId int = NULL;
        DECLARE @StaffUserId int = NULL;

        SELECT TOP (1)
               @AuthUserId = AuthUserId,
               @StaffUserId = StaffUserId
        FROM dbo.AuthSessions
        WHERE TokenHash = @SessionTokenHash
          AND RevokedAt IS NULL
          AND ExpiresAt > SYSUTCDATETIME()
        ORDER BY Id DESC;

        IF @AuthUserId IS NOT NULL
        BEGIN
            SELECT au.Id AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   au.UserName,
                   au.DisplayName,
                   au.RoleCode,
                   au.RoleName,
                   au.UserType,
                   CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            WHERE au.Id = @AuthUserId AND au.IsActive = 1;
            RETURN;
        END

        IF @StaffUserId IS NOT NULL
        BEGIN
            SELECT su.Id AS UserId,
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
            WHERE su.Id = @StaffUserId AND su.IsActive = 1 AND r.IsActive = 1;
        END
    END TRY
    BEGIN CATCH
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");

        // Only sessions not yet revoked are stamped, so a second logout keeps the first time. An
        // unknown hash changes nothing and raises no error, and no result set is returned.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_Auth_Logout
    @SessionTokenHash nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        UPDATE dbo.AuthSessions
        SET RevokedAt = SYSUTCDATETIME()
        WHERE TokenHash = @SessionTokenHash
          AND RevokedAt IS NULL;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");
    }

    /// <summary>
    /// Procedures go first, then AuthSessions before AuthUsers because its foreign key references
    /// AuthUsers. StaffUsers stays in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Auth_Logout;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Auth_GetSessionUser;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Auth_Login;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.AuthSessions;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.AuthUsers;");
    }
}
