/*
 * Gives each outlet a set of shift policy settings and each shift session a record of who closed
 * it. It then redefines the two owner-admin outlet procedures so they read and write the new
 * outlet columns. Up adds the columns first and then replaces the procedures with CREATE OR ALTER,
 * because the new procedure bodies name those columns. Down runs in reverse: it puts back the
 * earlier procedure bodies, which do not mention the new columns, and only then drops the columns.
 * Both procedures return the same column shape, so a listing and a save yield identical rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to PosDbContext. The migration id string decides
    /// where it falls in the order EF Core applies migrations.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260522160000_AddOutletShiftPolicyAndShiftCloseAudit")]
    public class AddOutletShiftPolicyAndShiftCloseAudit : Migration
    {
        /// <summary>
        /// Adds six Outlets columns and three ShiftSessions columns, then swaps in procedure bodies
        /// that depend on them. The column additions must come first, or the procedures would refer
        /// to columns that do not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with an empty-string default, so existing outlet rows receive an empty
            // start time instead of failing the NOT NULL rule. Length is capped at five
            // characters, matching the nvarchar(5) procedure parameter.
            migrationBuilder.AddColumn<string>(
                name: "ShiftStartTime",
                table: "Outlets",
                type: "nvarchar(5)",
                maxLength: 5,
                nullable: false,
                defaultValue: "");

            // Same shape as the start time: existing rows get an empty string, and values longer
            // than five characters do not fit the column.
            migrationBuilder.AddColumn<string>(
                name: "ShiftEndTime",
                table: "Outlets",
                type: "nvarchar(5)",
                maxLength: 5,
                nullable: false,
                defaultValue: "");

            // Existing outlets get 30 grace minutes. The procedures fall back to the same 30 when
            // a caller passes NULL, so old rows and newly saved rows agree.
            migrationBuilder.AddColumn<int>(
                name: "ShiftGraceMinutes",
                table: "Outlets",
                type: "int",
                nullable: false,
                defaultValue: 30);

            // The three policy flags default to true (bit 1) for existing rows, matching the
            // ISNULL fallbacks of 1 in both procedures.
            migrationBuilder.AddColumn<bool>(
                name: "AllowOvernightShift",
                table: "Outlets",
                type: "bit",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "AllowManualShiftOpen",
                table: "Outlets",
                type: "bit",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "AllowManagerCloseOtherUsersShift",
                table: "Outlets",
                type: "bit",
                nullable: false,
                defaultValue: true);

            // The closer id columns are nullable, so sessions closed before this migration keep
            // NULL here instead of an invented id.
            migrationBuilder.AddColumn<int>(
                name: "ClosedByUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ClosedByStaffUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            // The closer's display name is required but defaults to an empty string, so older
            // sessions read back as an empty name, never NULL.
            migrationBuilder.AddColumn<string>(
                name: "ClosedByName",
                table: "ShiftSessions",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: false,
                defaultValue: "");

            // Listing procedure: a NULL @ClientTenantId returns the outlets of every tenant,
            // otherwise only that tenant's, sorted by name. The LEFT JOIN with COUNT(dt.Id) gives
            // each outlet its dining-table count and still returns outlets with no tables: their
            // count is 0 because COUNT skips the NULL ids. Every selected column that is not
            // aggregated, including each new shift column, must appear in GROUP BY. XACT_ABORT
            // together with TRY/CATCH rolls back any open transaction and rethrows the original
            // error.
            migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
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
               ISNULL(o.ShiftStartTime, N'') AS ShiftStartTime,
               ISNULL(o.ShiftEndTime, N'') AS ShiftEndTime,
               ISNULL(o.ShiftGraceMinutes, 30) AS ShiftGraceMinutes,
               ISNULL(o.AllowOvernightShift, 1) AS AllowOvernightShift,
               ISNULL(o.AllowManualShiftOpen, 1) AS AllowManualShiftOpen,
               ISNULL(o.AllowManagerCloseOtherUsersShift, 1) AS AllowManagerCloseOtherUsersShift,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State,
                 o.DefaultCashFloat, o.ShiftStartTime, o.ShiftEndTime, o.ShiftGraceMinutes,
                 o.AllowOvernightShift, o.AllowManualShiftOpen, o.AllowManagerCloseOtherUsersShift, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // Upsert procedure: @Id = 0 inserts a new outlet and reads its key back through
            // SCOPE_IDENTITY, and any other @Id updates that row. Parameter defaults apply only
            // when a caller omits the argument; an explicit NULL passes through. That is why the
            // body applies ISNULL again, so NULL grace minutes become 30 and NULL flags become 1.
            // Shift times are trimmed and a NULL becomes ''. On update, ClientTenantId ends up
            // unchanged either way: with a value, the WHERE already requires a match, and with
            // NULL, COALESCE keeps the stored one. Zero matched rows raise error 51010, which
            // rolls back.
            migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @DefaultCashFloat decimal(18,2) = 0,
    @ShiftStartTime nvarchar(5) = N'',
    @ShiftEndTime nvarchar(5) = N'',
    @ShiftGraceMinutes int = 30,
    @AllowOvernightShift bit = 1,
    @AllowManualShiftOpen bit = 1,
    @AllowManagerCloseOtherUsersShift bit = 1,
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
        DECLARE @CleanShiftStartTime nvarchar(5) = LTRIM(RTRIM(ISNULL(@ShiftStartTime, N'')));
        DECLARE @CleanShiftEndTime nvarchar(5) = LTRIM(RTRIM(ISNULL(@ShiftEndTime, N'')));

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets
            (
                Code, Name, Country, City, State, DefaultCashFloat,
                ShiftStartTime, ShiftEndTime, ShiftGraceMinutes,
                AllowOvernightShift, AllowManualShiftOpen, AllowManagerCloseOtherUsersShift,
                IsActive, ClientTenantId, CreatedAt, UpdatedAt
            )
            VALUES
            (
                @Code, @Name, @CleanCountry, @CleanCity, @CleanState, ISNULL(@DefaultCashFloat, 0),
                @CleanShiftStartTime, @CleanShiftEndTime, ISNULL(@ShiftGraceMinutes, 30),
                ISNULL(@AllowOvernightShift, 1), ISNULL(@AllowManualShiftOpen, 1), ISNULL(@AllowManagerCloseOtherUsersShift, 1),
                @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME()
            );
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
                ShiftStartTime = @CleanShiftStartTime,
                ShiftEndTime = @CleanShiftEndTime,
                ShiftGraceMinutes = ISNULL(@ShiftGraceMinutes, 30),
                AllowOvernightShift = ISNULL(@AllowOvernightShift, 1),
                AllowManualShiftOpen = ISNULL(@AllowManualShiftOpen, 1),
                AllowManagerCloseOtherUsersShift = ISNULL(@AllowManagerCloseOtherUsersShift, 1),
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
               ISNULL(o.ShiftStartTime, N'') AS ShiftStartTime,
               ISNULL(o.ShiftEndTime, N'') AS ShiftEndTime,
               ISNULL(o.ShiftGraceMinutes, 30) AS ShiftGraceMinutes,
               ISNULL(o.AllowOvernightShift, 1) AS AllowOvernightShift,
               ISNULL(o.AllowManualShiftOpen, 1) AS AllowManualShiftOpen,
               ISNULL(o.AllowManagerCloseOtherUsersShift, 1) AS AllowManagerCloseOtherUsersShift,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State,
                 o.DefaultCashFloat, o.ShiftStartTime, o.ShiftEndTime, o.ShiftGraceMinutes,
                 o.AllowOvernightShift, o.AllowManualShiftOpen, o.AllowManagerCloseOtherUsersShift, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }

        /// <summary>
        /// Reverses Up by restoring the earlier procedure bodies before dropping the nine columns,
        /// so at no step does a procedure definition name a dropped column.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Earlier listing body: the same tenant filter, table count and ordering, but without
            // the shift policy columns in either the SELECT or the GROUP BY.
            migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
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

            // Earlier upsert body without the shift parameters. Once it is restored, a caller that
            // still passes @ShiftStartTime or another of the new arguments gets an error from SQL
            // Server, because those parameters no longer exist.
            migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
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

            // The outlet columns are dropped only after both procedures have stopped referring to
            // them.
            migrationBuilder.DropColumn(
                name: "AllowManagerCloseOtherUsersShift",
                table: "Outlets");

            migrationBuilder.DropColumn(
                name: "AllowManualShiftOpen",
                table: "Outlets");

            migrationBuilder.DropColumn(
                name: "AllowOvernightShift",
                table: "Outlets");

            migrationBuilder.DropColumn(
                name: "ShiftEndTime",
                table: "Outlets");

            migrationBuilder.DropColumn(
                name: "ShiftGraceMinutes",
                table: "Outlets");

            migrationBuilder.DropColumn(
                name: "ShiftStartTime",
                table: "Outlets");

            // The three closer columns on ShiftSessions go last; dropping them discards any
            // recorded closer names and ids.
            migrationBuilder.DropColumn(
                name: "ClosedByName",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "ClosedByStaffUserId",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "ClosedByUserId",
                table: "ShiftSessions");
        }
    }
}
