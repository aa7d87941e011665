/*
 * Adds an integer Priority column to dbo.Menus and redefines the owner-admin list and upsert menu
 * procedures so the list sorts by Priority and the upsert stores it. Up runs three SQL batches in
 * a fixed order: the guarded column add, then the list procedure, then the upsert procedure. Both
 * procedures also read ActiveDaysCsv, ActiveStartTime and ActiveEndTime, so those columns must
 * already exist when this runs. Down redefines both procedures with no reference to Priority in
 * their parameters, selects, groupings or ordering.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// EF Core applies migrations in the order of their Migration ids, and this id sorts after
/// AddMenuScheduleRules, whose columns these procedures select.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260505093000_AddMenuPriority")]
public class AddMenuPriority : Migration {
    /// <summary>
    /// The column is added before either procedure is created. CREATE OR ALTER PROCEDURE checks
    /// column names against existing tables when it compiles the procedure, so creating the
    /// procedures first would fail on m.Priority.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) {
        // COL_LENGTH returns NULL only when the column is absent, so running this batch again on a
        // database that already has Priority does nothing. The column is NOT NULL with a default,
        // so SQL Server gives every existing row the value 100 as the column is added.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.Menus', 'Priority') IS NULL
    ALTER TABLE dbo.Menus ADD Priority int NOT NULL CONSTRAINT DF_Menus_Priority DEFAULT 100;
""");

        // Returns one row per menu of the outlet. A NULL @ClientTenantId skips the tenant filter.
        // COUNT(DISTINCT) is needed because the two LEFT JOINs multiply rows: a menu with 3 active
        // categories and 4 available products yields 12 joined rows, and the counts come out as 3
        // and 4. A menu with neither gets 0, because COUNT skips the NULLs the joins produce.
        // Lower Priority sorts first, so 10 lists before 100, and ties fall back to ServiceMode,
        // then Name. The CATCH rolls back any open transaction and rethrows the original error.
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
               ISNULL(m.Priority, 100) AS Priority,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.OutletId = @OutletId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.Priority, m.IsActive
        ORDER BY ISNULL(m.Priority, 100), m.ServiceMode, m.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

        // The outlet check runs first and raises 51011 when the outlet is missing or belongs to
        // another tenant. Text inputs are trimmed, and NULL becomes an empty string. A NULL, zero
        // or negative Priority becomes 100: 0 or -5 is stored as 100, and 20 stays 20. @Id = 0
        // inserts a row and takes the new key from SCOPE_IDENTITY. Any other @Id updates the row
        // only if its current outlet matches the tenant. @@ROWCOUNT is read directly after the
        // UPDATE, because any statement in between would reset it. The final SELECT returns the
        // saved row with the same columns as the list procedure.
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
    @Priority int = 100,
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
        DECLARE @CleanPriority int = CASE WHEN ISNULL(@Priority, 0) <= 0 THEN 100 ELSE @Priority END;

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Menus (OutletId, Name, ServiceMode, ActiveFrom, ActiveTo, ActiveDaysCsv, ActiveStartTime, ActiveEndTime, Priority, IsActive, CreatedAt, UpdatedAt)
            VALUES (@OutletId, @Name, @ServiceMode, @ActiveFrom, @ActiveTo, @CleanDays, @CleanStart, @CleanEnd, @CleanPriority, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());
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
                Priority = @CleanPriority,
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
               ISNULL(m.Priority, 100) AS Priority,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.Id = @Id
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.Priority, m.IsActive;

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
    /// Only the two procedures are redefined here. Both are rebuilt without Priority anywhere, so
    /// the list sorts by ServiceMode, then Name.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
        // The same list query as in Up without the Priority column. GROUP BY must list every
        // selected non-aggregated column, so Priority is removed from both the SELECT and the
        // GROUP BY.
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

        // This definition has no @Priority parameter, and SQL Server rejects a call that passes a
        // parameter the procedure does not declare. Insert, update and the returned row all omit
        // Priority, so a stored Priority is not changed by an upsert made through this definition.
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
}
