/*
 * Restores tenant links for owner accounts and redefines dbo.usp_Auth_GetSessionUser, which turns
 * a session token hash into one row describing the signed-in user. Up runs two statements in
 * order: a data backfill on AuthUsers, then the procedure from AuthGetSessionUserSql. The
 * procedure checks the owner-account path first and returns at once if it finds a session for one;
 * otherwise it tries the staff path. Down redefines the procedure but does not undo the backfill.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260504123500_FixOwnerSessionTenantRecovery")]
    public class FixOwnerSessionTenantRecovery : Migration
    {
        /// <summary>
        /// AddStaffLoginUserName's Down restores this definition.
        /// </summary>
        internal const string AuthGetSessionUserSql = """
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
                """;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only owners whose ClientTenantId is still NULL get the Id of the tenant they own, so
            // a tenant already set on a user is never overwritten. Users who own no tenant drop
            // out of the inner join and stay NULL.
            migrationBuilder.Sql("""
                UPDATE au
                SET au.ClientTenantId = ct.Id
                FROM dbo.AuthUsers au
                INNER JOIN dbo.ClientTenants ct ON ct.OwnerAuthUserId = au.Id
                WHERE au.ClientTenantId IS NULL;
                """);

            // The procedure takes the newest matching session (highest Id) that is neither revoked
            // nor expired. For an owner account, ClientTenantId falls back to the owned tenant,
            // and OutletIds lists that tenant's active outlets; FOR XML PATH builds ",4,9" and
            // STUFF drops the first comma to give "4,9". With no tenant or no outlets, ISNULL
            // gives an empty string. Owners always get "*" as PermissionCodes. A staff session
            // gets only the role's allowed, active permission codes. An inactive user or role, or
            // no valid session, yields an empty result set.
            migrationBuilder.Sql(AuthGetSessionUserSql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down recreates the procedure with an owner-account branch that returns the stored
            // ClientTenantId without the owned-tenant fallback and always returns an empty
            // OutletIds. The staff branch matches Up's. The ClientTenantId values written by Up's
            // backfill remain.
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
                """);
        }
    }
}
