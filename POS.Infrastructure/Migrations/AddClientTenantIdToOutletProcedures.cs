/*
 * Replaces the two owner-admin outlet stored procedures so that their result sets also return each
 * outlet's ClientTenantId, and Down puts back the same procedures without that column. Both
 * directions use CREATE OR ALTER, so each runs whether or not a procedure already exists. Each
 * procedure sits in its own Sql call because CREATE OR ALTER PROCEDURE must be the only statement
 * in its batch. The list procedure and the upsert procedure end in the same
 * outlet-plus-table-count query, so callers see the same columns from either one. That shared
 * shape must be changed in both places together.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260506120000_AddClientTenantIdToOutletProcedures")]
    public class AddClientTenantIdToOutletProcedures : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Lists outlets, filtered to one tenant when @ClientTenantId is given or across all
            // tenants when it is NULL, sorted by name. The LEFT JOIN keeps outlets with no dining
            // tables, and COUNT(dt.Id) ignores the NULL joined row. An outlet with three tables
            // reports 3, and one with none reports 0 rather than 1. ClientTenantId is also listed
            // in GROUP BY because every non-aggregated column has to be grouped. NULL Country
            // reads back as India, and NULL City or State as an empty string. XACT_ABORT plus the
            // CATCH block roll back any open transaction and rethrow the original error.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT o.Id,
               o.ClientTenantId,
               o.Code,
               o.Name,
               ISNULL(o.Country, N'India') AS Country,
               ISNULL(o.City, '') AS City,
               ISNULL(o.State, '') AS State,
               o.DefaultCashFloat,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // Inserts when @Id is 0 and otherwise updates, then returns the saved row in the same
            // shape as the list procedure. Country, City and State are NULL-defaulted and trimmed,
            // so '  Pune ' is stored as 'Pune' and a NULL country as 'India'. An explicit NULL
            // cash float is stored as 0, because the parameter default covers only an omitted
            // argument. SCOPE_IDENTITY returns the new id from this scope only. On update, a NULL
            // tenant skips the tenant filter and keeps the stored ClientTenantId. @@ROWCOUNT is
            // read straight after the UPDATE, and zero matched rows raise error 51010, which the
            // CATCH block rolls back and rethrows.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @DefaultCashFloat decimal(18,2) = 0,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets (Code, Name, Country, City, State, DefaultCashFloat, IsActive, ClientTenantId, CreatedAt, UpdatedAt)
            VALUES (@Code, @Name, @CleanCountry, @CleanCity, @CleanState, ISNULL(@DefaultCashFloat, 0), @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE dbo.Outlets
            SET Code = @Code,
                Name = @Name,
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                DefaultCashFloat = ISNULL(@DefaultCashFloat, 0),
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51010, 'Outlet was not found for this client.', 1;
        END

        SELECT o.Id,
               o.ClientTenantId,
               o.Code,
               o.Name,
               ISNULL(o.Country, N'India') AS Country,
               ISNULL(o.City, '') AS City,
               ISNULL(o.State, '') AS State,
               o.DefaultCashFloat,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback form of the list procedure: the filtering, defaults, table count and
            // ordering are the same, but ClientTenantId is left out of both the select list and
            // the GROUP BY.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
               o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // Rollback form of the upsert: the insert and update rules and the 51010 error are
            // unchanged. Only the returned row drops ClientTenantId, matching the rolled-back list
            // procedure.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @DefaultCashFloat decimal(18,2) = 0,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets (Code, Name, Country, City, State, DefaultCashFloat, IsActive, ClientTenantId, CreatedAt, UpdatedAt)
            VALUES (@Code, @Name, @CleanCountry, @CleanCity, @CleanState, ISNULL(@DefaultCashFloat, 0), @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE dbo.Outlets
            SET Code = @Code,
                Name = @Name,
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                DefaultCashFloat = ISNULL(@DefaultCashFloat, 0),
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51010, 'Outlet was not found for this client.', 1;
        END

        SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
               o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }
    }
}
