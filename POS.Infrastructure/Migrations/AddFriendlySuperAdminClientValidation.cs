/*
 * Replaces the SQL Server stored procedure dbo.usp_SuperAdmin_UpsertClient with CREATE OR ALTER,
 * so the migration can run whether or not the procedure already exists. Up installs a version that
 * checks two conflicts before anything is written: a client code already used by another client,
 * and an owner username already linked to another client. Each conflict raises its own error with
 * a readable message. Down puts back the same procedure without those two checks. In both
 * versions, one transaction saves the client, creates or updates its owner login, links the two,
 * and returns the saved client row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260504130000_AddFriendlySuperAdminClientValidation")]
    public class AddFriendlySuperAdminClientValidation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Input is cleaned first: " ab1 " becomes code "AB1", usernames are trimmed and
            // lowercased, and a blank password becomes NULL. Both conflict checks use Id <>
            // @ClientId, so re-saving client 3 with its own code or owner passes, but code "AB1"
            // held by client 7 raises 51011 and nothing is written. @Id = 0 inserts a new client
            // and takes its id from SCOPE_IDENTITY(). A password is required only when no existing
            // login matches the username. An existing login keeps its hash when the password is
            // blank. With XACT_ABORT on, the CATCH block rolls back and rethrows, so callers
            // receive 51011, 51012 or 51001 unchanged.
            migrationBuilder.Sql("""
                CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
                    @Id int,
                    @Code nvarchar(30),
                    @Name nvarchar(120),
                    @ContactName nvarchar(120),
                    @ContactPhone nvarchar(20),
                    @ContactEmail nvarchar(120),
                    @City nvarchar(80),
                    @State nvarchar(80),
                    @IsActive bit,
                    @OwnerUserName nvarchar(80),
                    @OwnerDisplayName nvarchar(120),
                    @OwnerPassword nvarchar(120) = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET XACT_ABORT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    BEGIN TRY
                        BEGIN TRANSACTION;

                        DECLARE @ClientId int = @Id;
                        DECLARE @OwnerAuthUserId int = NULL;
                        DECLARE @CleanCode nvarchar(30) = UPPER(LTRIM(RTRIM(@Code)));
                        DECLARE @CleanOwnerUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@OwnerUserName)));
                        DECLARE @CleanOwnerPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@OwnerPassword, ''))), '');
                        DECLARE @ExistingCodeClientId int = NULL;
                        DECLARE @OwnerLinkedClientId int = NULL;

                        SELECT TOP (1) @ExistingCodeClientId = Id
                        FROM dbo.ClientTenants
                        WHERE Code = @CleanCode
                          AND Id <> @ClientId;

                        IF @ExistingCodeClientId IS NOT NULL
                        BEGIN
                            THROW 51011, 'This client code already exists. Open the existing client from the list to edit it, or choose a new code.', 1;
                        END

                        SELECT @OwnerAuthUserId = Id
                        FROM dbo.AuthUsers
                        WHERE LOWER(UserName) = @CleanOwnerUserName;

                        IF @OwnerAuthUserId IS NOT NULL
                        BEGIN
                            SELECT TOP (1) @OwnerLinkedClientId = Id
                            FROM dbo.ClientTenants
                            WHERE OwnerAuthUserId = @OwnerAuthUserId
                              AND Id <> @ClientId;

                            IF @OwnerLinkedClientId IS NOT NULL
                            BEGIN
                                THROW 51012, 'This Owner Admin username is already linked to another client. Use a different username or edit that client instead.', 1;
                            END
                        END

                        IF @ClientId = 0
                        BEGIN
                            INSERT INTO dbo.ClientTenants (Code, Name, ContactName, ContactPhone, ContactEmail, City, State, IsActive)
                            VALUES (@CleanCode,
                                    LTRIM(RTRIM(@Name)),
                                    LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                                    LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                                    LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                                    LTRIM(RTRIM(ISNULL(@City, ''))),
                                    LTRIM(RTRIM(ISNULL(@State, ''))),
                                    @IsActive);
                            SET @ClientId = SCOPE_IDENTITY();
                        END
                        ELSE
                        BEGIN
                            UPDATE dbo.ClientTenants
                            SET Code = @CleanCode,
                                Name = LTRIM(RTRIM(@Name)),
                                ContactName = LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                                ContactPhone = LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                                ContactEmail = LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                                City = LTRIM(RTRIM(ISNULL(@City, ''))),
                                State = LTRIM(RTRIM(ISNULL(@State, ''))),
                                IsActive = @IsActive,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE Id = @ClientId;
                        END

                        IF @OwnerAuthUserId IS NULL
                        BEGIN
                            IF @CleanOwnerPassword IS NULL
                            BEGIN
                                THROW 51001, 'Owner Admin password is required for a new owner login.', 1;
                            END

                            INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive, ClientTenantId)
                            VALUES (@CleanOwnerUserName,
                                    LTRIM(RTRIM(@OwnerDisplayName)),
                                    HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)),
                                    'OWNER',
                                    'Owner Admin',
                                    'OwnerAdmin',
                                    @IsActive,
                                    @ClientId);
                            SET @OwnerAuthUserId = SCOPE_IDENTITY();
                        END
                        ELSE
                        BEGIN
                            UPDATE dbo.AuthUsers
                            SET DisplayName = LTRIM(RTRIM(@OwnerDisplayName)),
                                PasswordHash = CASE WHEN @CleanOwnerPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)) END,
                                RoleCode = 'OWNER',
                                RoleName = 'Owner Admin',
                                UserType = 'OwnerAdmin',
                                IsActive = @IsActive,
                                ClientTenantId = @ClientId,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE Id = @OwnerAuthUserId;
                        END

                        UPDATE dbo.ClientTenants
                        SET OwnerAuthUserId = @OwnerAuthUserId,
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @ClientId;

                        COMMIT TRANSACTION;

                        SELECT c.Id,
                               c.Code,
                               c.Name,
                               c.ContactName,
                               c.ContactPhone,
                               c.ContactEmail,
                               c.City,
                               c.State,
                               c.IsActive,
                               c.OwnerAuthUserId,
                               ISNULL(au.UserName, '') AS OwnerUserName,
                               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
                               c.CreatedAt
                        FROM dbo.ClientTenants c
                        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
                        WHERE c.Id = @ClientId;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restores the procedure without the duplicate-code lookup and the owner-link lookup,
            // so errors 51011 and 51012 are no longer raised. The owner login is still matched by
            // lowercased username and then relinked to the client being saved, even if another
            // client holds it. 51001 still fires when a new owner login has no password. The
            // transaction, rollback-and-rethrow handling and the final result set match the Up
            // version.
            migrationBuilder.Sql("""
                CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
                    @Id int,
                    @Code nvarchar(30),
                    @Name nvarchar(120),
                    @ContactName nvarchar(120),
                    @ContactPhone nvarchar(20),
                    @ContactEmail nvarchar(120),
                    @City nvarchar(80),
                    @State nvarchar(80),
                    @IsActive bit,
                    @OwnerUserName nvarchar(80),
                    @OwnerDisplayName nvarchar(120),
                    @OwnerPassword nvarchar(120) = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET XACT_ABORT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    BEGIN TRY
                        BEGIN TRANSACTION;

                        DECLARE @ClientId int = @Id;
                        DECLARE @OwnerAuthUserId int = NULL;
                        DECLARE @CleanCode nvarchar(30) = UPPER(LTRIM(RTRIM(@Code)));
                        DECLARE @CleanOwnerUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@OwnerUserName)));
                        DECLARE @CleanOwnerPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@OwnerPassword, ''))), '');

                        SELECT @OwnerAuthUserId = Id
                        FROM dbo.AuthUsers
                        WHERE LOWER(UserName) = @CleanOwnerUserName;

                        IF @ClientId = 0
                        BEGIN
                            INSERT INTO dbo.ClientTenants (Code, Name, ContactName, ContactPhone, ContactEmail, City, State, IsActive)
                            VALUES (@CleanCode,
                                    LTRIM(RTRIM(@Name)),
                                    LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                                    LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                                    LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                                    LTRIM(RTRIM(ISNULL(@City, ''))),
                                    LTRIM(RTRIM(ISNULL(@State, ''))),
                                    @IsActive);
                            SET @ClientId = SCOPE_IDENTITY();
                        END
                        ELSE
                        BEGIN
                            UPDATE dbo.ClientTenants
                            SET Code = @CleanCode,
                                Name = LTRIM(RTRIM(@Name)),
                                ContactName = LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                                ContactPhone = LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                                ContactEmail = LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                                City = LTRIM(RTRIM(ISNULL(@City, ''))),
                                State = LTRIM(RTRIM(ISNULL(@State, ''))),
                                IsActive = @IsActive,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE Id = @ClientId;
                        END

                        IF @OwnerAuthUserId IS NULL
                        BEGIN
                            IF @CleanOwnerPassword IS NULL
                            BEGIN
                                THROW 51001, 'Owner Admin password is required for a new owner login.', 1;
                            END

                            INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive, ClientTenantId)
                            VALUES (@CleanOwnerUserName,
                                    LTRIM(RTRIM(@OwnerDisplayName)),
                                    HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)),
                                    'OWNER',
                                    'Owner Admin',
                                    'OwnerAdmin',
                                    @IsActive,
                                    @ClientId);
                            SET @OwnerAuthUserId = SCOPE_IDENTITY();
                        END
                        ELSE
                        BEGIN
                            UPDATE dbo.AuthUsers
                            SET DisplayName = LTRIM(RTRIM(@OwnerDisplayName)),
                                PasswordHash = CASE WHEN @CleanOwnerPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)) END,
                                RoleCode = 'OWNER',
                                RoleName = 'Owner Admin',
                                UserType = 'OwnerAdmin',
                                IsActive = @IsActive,
                                ClientTenantId = @ClientId,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE Id = @OwnerAuthUserId;
                        END

                        UPDATE dbo.ClientTenants
                        SET OwnerAuthUserId = @OwnerAuthUserId,
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @ClientId;

                        COMMIT TRANSACTION;

                        SELECT c.Id,
                               c.Code,
                               c.Name,
                               c.ContactName,
                               c.ContactPhone,
                               c.ContactEmail,
                               c.City,
                               c.State,
                               c.IsActive,
                               c.OwnerAuthUserId,
                               ISNULL(au.UserName, '') AS OwnerUserName,
                               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
                               c.CreatedAt
                        FROM dbo.ClientTenants c
                        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
                        WHERE c.Id = @ClientId;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END
                """);
        }
    }
}
