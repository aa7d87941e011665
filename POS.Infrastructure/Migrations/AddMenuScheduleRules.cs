/*
 * Adds three schedule columns to dbo.Menus (ActiveDaysCsv, ActiveStartTime and ActiveEndTime) and
 * redefines the owner-admin list and upsert menu procedures to read and write them. Up adds the
 * columns first, each behind its own existence check, and then recreates the procedures that
 * select them. Down works in the opposite order: it redefines both procedures without the columns,
 * then drops each default constraint and its column. Each procedure runs inside a transaction with
 * XACT_ABORT on and a CATCH that rolls back and rethrows, so a failed upsert leaves no partial
 * insert or update behind.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Its Migration id sorts before AddMenuPriority's. EF Core applies migrations in id order, so
/// these columns exist before that migration creates procedures that select them.
/// </summary>
[DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260504150000_AddMenuScheduleRules")]
public class AddMenuScheduleRules : Migration
{
    /// <summary>
    /// The columns must exist before the procedure batches run, because CREATE OR ALTER PROCEDURE
    /// fails on a column name that an existing table lacks.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each column has its own COL_LENGTH guard, so rerunning the batch adds only the columns
        // that are missing. Each column is NOT NULL with a default of N'', so rows that already
        // exist receive an empty string when the column is added.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.Menus', 'ActiveDaysCsv') IS NULL
    ALTER TABLE dbo.Menus ADD ActiveDaysCsv nvarchar(60) NOT NULL CONSTRAINT DF_Menus_ActiveDaysCsv DEFAULT N'';

IF COL_LENGTH('dbo.Menus', 'ActiveStartTime') IS NULL
    ALTER TABLE dbo.Menus ADD ActiveStartTime nvarchar(5) NOT NULL CONSTRAINT DF_Menus_ActiveStartTime DEFAULT N'';

IF COL_LENGTH('dbo.Menus', 'ActiveEndTime') IS NULL
    ALTER TABLE dbo.Menus ADD ActiveEndTime nvarchar(5) NOT NULL CONSTRAINT DF_Menus_ActiveEndTime DEFAULT N'';
""");

        // Returns one row per menu of the outlet, with the three schedule columns added to both
        // the SELECT and the GROUP BY. Every non-aggregated column must appear in the GROUP BY.
        // COUNT(DISTINCT) stops the two LEFT JOINs from inflating the category and product counts
        // through their cross product. A NULL @ClientTenantId returns menus for the outlet from
        // any tenant.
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

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
               ISNULL(m.ActiveDaysCsv, '') AS ActiveDaysCsv,
               ISNULL(m.ActiveStartTime, '') AS ActiveStartTime,
               ISNULL(m.ActiveEndTime, '') AS ActiveEndTime,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.OutletId = @OutletId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.IsActive
        ORDER BY m.ServiceMode, m.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

        // The schedule inputs are trimmed on both sides, and NULL becomes N'', so '  abc ' is
        // stored as 'abc' and an omitted value is stored as an empty string. That keeps the NOT
        // NULL columns satisfied. An update that matches no row, because the id is unknown or
        // belongs to another tenant, raises 51013. The raise happens inside the TRY, so the CATCH
        // rolls back and rethrows it.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertMenu
    @Id int,
    @OutletId int,
    @Name nvarchar(140),
    @ServiceMode nvarchar(30),
    @ActiveFrom datetime2 = NULL,
    @ActiveTo datetime2 = NULL,
    @ActiveDaysCsv nvarchar(60) = NULL,
    @ActiveStartTime nvarchar(5) = NULL,
    @ActiveEndTime nvarchar(5) = NULL,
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

        DECLARE @CleanDays nvarchar(60) = ISNULL(LTRIM(RTRIM(@ActiveDaysCsv)), N'');
        DECLARE @CleanStart nvarchar(5) = ISNULL(LTRIM(RTRIM(@ActiveStartTime)), N'');
        DECLARE @CleanEnd nvarchar(5) = ISNULL(LTRIM(RTRIM(@ActiveEndTime)), N'');

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Menus (OutletId, Name, ServiceMode, ActiveFrom, ActiveTo, ActiveDaysCsv, ActiveStartTime, ActiveEndTime, IsActive, CreatedAt, UpdatedAt)
            VALUES (@OutletId, @Name, @ServiceMode, @ActiveFrom, @ActiveTo, @CleanDays, @CleanStart, @CleanEnd, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE m
            SET OutletId = @OutletId,
                Name = @Name,
                ServiceMode = @ServiceMode,
                ActiveFrom = @ActiveFrom,
                ActiveTo = @ActiveTo,
                ActiveDaysCsv = @CleanDays,
                ActiveStartTime = @CleanStart,
                ActiveEndTime = @CleanEnd,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51013, 'Catalog was not found for this client.', 1;
        END

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
               ISNULL(m.ActiveDaysCsv, '') AS ActiveDaysCsv,
               ISNULL(m.ActiveStartTime, '') AS ActiveStartTime,
               ISNULL(m.ActiveEndTime, '') AS ActiveEndTime,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.Id = @Id
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
    }

    /// <summary>
    /// The procedures are redefined before the columns are dropped, so neither procedure still
    /// selects or writes a column once it is gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The list query without the schedule columns. It keeps the same ordering, tenant filter
        // and DISTINCT counts.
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
""");

        // This upsert accepts no schedule parameters and writes none of the schedule columns. Its
        // outlet check, tenant-scoped update, @@ROWCOUNT test and returned row work the same way
        // as in Up.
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
""");

        // Each block first drops the named default constraint, because SQL Server refuses to drop
        // a column that a default constraint depends on. The IS NOT NULL guards skip any column
        // that is already absent.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.Menus', 'ActiveEndTime') IS NOT NULL
BEGIN
    ALTER TABLE dbo.Menus DROP CONSTRAINT DF_Menus_ActiveEndTime;
    ALTER TABLE dbo.Menus DROP COLUMN ActiveEndTime;
END

IF COL_LENGTH('dbo.Menus', 'ActiveStartTime') IS NOT NULL
BEGIN
    ALTER TABLE dbo.Menus DROP CONSTRAINT DF_Menus_ActiveStartTime;
    ALTER TABLE dbo.Menus DROP COLUMN ActiveStartTime;
END

IF COL_LENGTH('dbo.Menus', 'ActiveDaysCsv') IS NOT NULL
BEGIN
    ALTER TABLE dbo.Menus DROP CONSTRAINT DF_Menus_ActiveDaysCsv;
    ALTER TABLE dbo.Menus DROP COLUMN ActiveDaysCsv;
END
""");
    }
}
