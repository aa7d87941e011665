/*
 * Sets up super-admin client onboarding in SQL Server. It creates the ClientTenants table, adds a
 * nullable ClientTenantId column and index to AuthUsers, and defines two procedures.
 * usp_SuperAdmin_GetClients lists clients with their owner login. usp_SuperAdmin_UpsertClient
 * creates or edits a client and its owner login together in one transaction, then returns the
 * saved row in the same column shape as the list. The schema batch checks for each object before
 * creating it, and the procedures use CREATE OR ALTER, so running Up against a database that
 * already has them does not fail.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The migration id sorts before the one on AddTenantScopeToOwnerSetup, so Entity Framework applies
/// this migration first; the login procedure defined there reads AuthUsers.ClientTenantId, which
/// this migration adds.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260501100000_AddSuperAdminClients")]
public class AddSuperAdminClients : Migration
{
    /// <summary>
    /// The three batches run in order. The table, column and indexes come first because both
    /// procedures select from ClientTenants, and the upsert also writes AuthUsers.ClientTenantId.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each statement here is guarded by OBJECT_ID, COL_LENGTH or a sys.indexes lookup, so a
        // partly applied database is completed rather than rejected. Text columns default to an
        // empty string and CreatedAt to the UTC time, so inserts may leave them out.
        // OwnerAuthUserId stays NULL until an owner is attached. The unique index on Code makes a
        // second client with the same code fail on insert or update.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.ClientTenants', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ClientTenants
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ClientTenants PRIMARY KEY,
        Code nvarchar(30) NOT NULL,
        Name nvarchar(140) NOT NULL,
        ContactName nvarchar(120) NOT NULL CONSTRAINT DF_ClientTenants_ContactName DEFAULT '',
        ContactPhone nvarchar(20) NOT NULL CONSTRAINT DF_ClientTenants_ContactPhone DEFAULT '',
        ContactEmail nvarchar(120) NOT NULL CONSTRAINT DF_ClientTenants_ContactEmail DEFAULT '',
        City nvarchar(80) NOT NULL CONSTRAINT DF_ClientTenants_City DEFAULT '',
        State nvarchar(80) NOT NULL CONSTRAINT DF_ClientTenants_State DEFAULT '',
        IsActive bit NOT NULL CONSTRAINT DF_ClientTenants_IsActive DEFAULT 1,
        OwnerAuthUserId int NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_ClientTenants_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL
    );
END

IF COL_LENGTH('dbo.AuthUsers', 'ClientTenantId') IS NULL
BEGIN
    ALTER TABLE dbo.AuthUsers ADD ClientTenantId int NULL;
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_ClientTenants_Code' AND object_id = OBJECT_ID('dbo.ClientTenants'))
    CREATE UNIQUE INDEX UX_ClientTenants_Code ON dbo.ClientTenants(Code);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ClientTenants_OwnerAuthUserId' AND object_id = OBJECT_ID('dbo.ClientTenants'))
    CREATE INDEX IX_ClientTenants_OwnerAuthUserId ON dbo.ClientTenants(OwnerAuthUserId);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuthUsers_ClientTenantId' AND object_id = OBJECT_ID('dbo.AuthUsers'))
    CREATE INDEX IX_AuthUsers_ClientTenantId ON dbo.AuthUsers(ClientTenantId);
""");

        // The LEFT JOIN keeps clients that have no owner, and ISNULL turns their owner name fields
        // into empty strings instead of NULL. Active clients come first, and each group is then
        // sorted by Name. The CATCH only rethrows, so errors reach the caller unchanged.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_GetClients
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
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
        ORDER BY c.IsActive DESC, c.Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END
""");

        // An Id of 0 creates a client, and any other Id updates that row. Inputs are normalised
        // first: Code ' ab1 ' becomes 'AB1', OwnerUserName ' Owner1 ' becomes 'owner1', and a
        // blank password becomes NULL. A matching login raises 51002 unless it already belongs to
        // this same existing client, so on create any name that is already taken fails. A new
        // owner login needs a password (51001), while an existing one keeps its hash when the
        // password is blank. The owner login's IsActive follows the client's. XACT_ABORT and the
        // CATCH rollback undo the client write when a later step throws.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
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

        IF @OwnerAuthUserId IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.AuthUsers WHERE Id = @OwnerAuthUserId AND ClientTenantId = @ClientId AND @ClientId <> 0)
        BEGIN
            THROW 51002, 'Owner user name is already in use by another account.', 1;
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

    /// <summary>
    /// Drops only the two procedures. The ClientTenants table, the AuthUsers.ClientTenantId column
    /// and the indexes stay in place after Down runs.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_SuperAdmin_UpsertClient;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_SuperAdmin_GetClients;");
    }
}
