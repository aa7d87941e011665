using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260703103000_AddStaffLoginUserName")]
public class AddStaffLoginUserName : Migration
{
    private const string AuthLoginSql = @"CREATE OR ALTER PROCEDURE dbo.usp_Auth_Login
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
            SELECT @StaffUserId = CASE WHEN COUNT(*) = 1 THEN MIN(su.Id) END
            FROM dbo.StaffUsers su
            WHERE su.IsActive = 1
              AND (LOWER(su.UserName) = @CleanUserName OR LOWER(su.PhoneNumber) = @CleanUserName OR LOWER(su.Email) = @CleanUserName)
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
               COALESCE(NULLIF(su.UserName, ''), NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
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
END";

    private const string AuthGetSessionUserSql = @"CREATE OR ALTER PROCEDURE dbo.usp_Auth_GetSessionUser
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
            SELECT au.Id AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   COALESCE(au.ClientTenantId, ct.Id) AS ClientTenantId,
                   au.UserName,
                   au.DisplayName,
                   au.RoleCode,
                   au.RoleName,
                   au.UserType,
                   ISNULL(STUFF((
                        SELECT ',' + CONVERT(nvarchar(20), o.Id)
                        FROM dbo.Outlets o
                        WHERE o.IsActive = 1
                          AND COALESCE(au.ClientTenantId, ct.Id) IS NOT NULL
                          AND o.ClientTenantId = COALESCE(au.ClientTenantId, ct.Id)
                        ORDER BY o.Id
                        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            LEFT JOIN dbo.ClientTenants ct ON ct.OwnerAuthUserId = au.Id
            WHERE au.Id = @AuthUserId AND au.IsActive = 1;
            RETURN;
        END

        IF @StaffUserId IS NOT NULL
        BEGIN
            SELECT su.Id AS UserId, su.Id AS StaffUserId, su.ClientTenantId,
                   COALESCE(NULLIF(su.UserName, ''), NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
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
END";

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.StaffUsers', 'UserName') IS NULL
BEGIN
    ALTER TABLE dbo.StaffUsers ADD UserName nvarchar(80) NOT NULL CONSTRAINT DF_StaffUsers_UserName DEFAULT '';
END");

        migrationBuilder.Sql(@"UPDATE dbo.StaffUsers
SET UserName = LOWER(CONCAT('staff', Id))
WHERE LTRIM(RTRIM(ISNULL(UserName, ''))) = '';");

        migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_StaffUsers_ClientTenantId_UserName' AND object_id = OBJECT_ID(N'dbo.StaffUsers'))
BEGIN
    CREATE UNIQUE INDEX UX_StaffUsers_ClientTenantId_UserName
    ON dbo.StaffUsers (ClientTenantId, UserName)
    WHERE UserName <> '';
END");

        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetStaffUsers
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT su.Id, su.FullName, su.UserName, su.PhoneNumber, su.Email, su.RoleId, r.Name AS RoleName, su.IsActive,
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
END");

        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertStaffUser
    @Id int,
    @FullName nvarchar(120),
    @UserName nvarchar(80),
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
        DECLARE @CleanUserName nvarchar(80) = LOWER(LTRIM(RTRIM(ISNULL(@UserName, ''))));
        DECLARE @CleanPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@Password, ''))), '');
        DECLARE @CleanPin nvarchar(12) = NULLIF(LTRIM(RTRIM(ISNULL(@Pin, ''))), '');
        DECLARE @Outlets TABLE (OutletId int NOT NULL PRIMARY KEY);

        IF @CleanUserName = ''
            THROW 51021, 'Login username is required.', 1;

        IF EXISTS
        (
            SELECT 1
            FROM dbo.StaffUsers existing
            WHERE existing.Id <> @StaffUserId
              AND LOWER(existing.UserName) = @CleanUserName
              AND ISNULL(existing.ClientTenantId, 0) = ISNULL(@ClientTenantId, 0)
        )
            THROW 51022, 'This login username is already used for this client.', 1;

        INSERT INTO @Outlets (OutletId)
        SELECT DISTINCT TRY_CONVERT(int, value)
        FROM STRING_SPLIT(ISNULL(@OutletIds, ''), ',') AS split
        INNER JOIN dbo.Outlets o ON o.Id = TRY_CONVERT(int, split.value)
        WHERE TRY_CONVERT(int, split.value) IS NOT NULL
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        IF @StaffUserId = 0
        BEGIN
            INSERT INTO dbo.StaffUsers (FullName, UserName, PhoneNumber, Email, PasswordHash, PinHash, RoleId, IsActive, ClientTenantId)
            VALUES (LTRIM(RTRIM(@FullName)), @CleanUserName, LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))), LTRIM(RTRIM(ISNULL(@Email, ''))),
                    CASE WHEN @CleanPassword IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                    CASE WHEN @CleanPin IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                    @RoleId, @IsActive, @ClientTenantId);
            SET @StaffUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.StaffUsers
            SET FullName = LTRIM(RTRIM(@FullName)),
                UserName = @CleanUserName,
                PhoneNumber = LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))),
                Email = LTRIM(RTRIM(ISNULL(@Email, ''))),
                PasswordHash = CASE WHEN @CleanPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                PinHash = CASE WHEN @CleanPin IS NULL THEN PinHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                RoleId = @RoleId,
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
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

        SELECT su.Id, su.FullName, su.UserName, su.PhoneNumber, su.Email, su.RoleId, r.Name AS RoleName, su.IsActive,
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
END");

        migrationBuilder.Sql(AuthLoginSql);
        migrationBuilder.Sql(AuthGetSessionUserSql);
    }

    /// <summary>
    /// The procedures go back to their earlier forms, which do not read UserName, before the
    /// column is dropped.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(AddTenantScopeToOwnerSetup.GetStaffUsersSql);
        migrationBuilder.Sql(AddTenantScopeToOwnerSetup.UpsertStaffUserSql);
        migrationBuilder.Sql(AddTenantScopeToOwnerSetup.AuthLoginSql);
        migrationBuilder.Sql(FixOwnerSessionTenantRecovery.AuthGetSessionUserSql);
        migrationBuilder.Sql(@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_StaffUsers_ClientTenantId_UserName' AND object_id = OBJECT_ID(N'dbo.StaffUsers'))
BEGIN
    DROP INDEX UX_StaffUsers_ClientTenantId_UserName ON dbo.StaffUsers;
END

IF COL_LENGTH('dbo.StaffUsers', 'UserName') IS NOT NULL
BEGIN
    ALTER TABLE dbo.StaffUsers DROP CONSTRAINT DF_StaffUsers_UserName;
    ALTER TABLE dbo.StaffUsers DROP COLUMN UserName;
END");
    }
}
