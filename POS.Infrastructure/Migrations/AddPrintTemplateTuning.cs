/*
 * Adds print-tuning settings to print routes and print jobs in SQL Server, and recreates the
 * stored procedures that read and write them. Up first adds any missing columns with defaults,
 * then recreates seven procedures, each in its own Sql call. Two shared column lists are spliced
 * into the procedures' SELECTs, so every route comes back in one shape and every job in another.
 * Route and job procedures clamp the tuning values to the same bounds before storing them. A
 * queued job is read by GetPending, taken by Claim, and finished through UpdateStatus, while
 * GetRecent lists jobs for display.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute ties this migration to PosDbContext, and Entity Framework sorts
/// migrations by the ID string, so its timestamp prefix sets where this step runs.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260707110000_AddPrintTemplateTuning")]
public class AddPrintTemplateTuning : Migration
{
    /// <summary>
    /// Route columns shared by the route read and the route upsert, so both return the same row
    /// shape. The pr and o aliases must match the FROM and LEFT JOIN in each procedure that uses
    /// it. OutletName is 'All outlets' when the route has no outlet. It is an empty string when
    /// OutletId is set but no outlet row matches.
    /// </summary>
    private const string PrintRouteSelectColumns = """
               pr.Id,
               pr.OutletId,
               ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
               pr.RouteName,
               pr.PrintType,
               pr.ServiceMode,
               pr.StationName,
               pr.CounterName,
               pr.CategoryIdsCsv,
               pr.DeviceAlias,
               pr.PrinterName,
               pr.ConnectionType,
               pr.Address,
               pr.Copies,
               pr.PaperProfile,
               pr.PrintTemplate,
               pr.PrintDensity,
               pr.FontScale,
               pr.LineWidthChars,
               pr.SafeWidthMm,
               pr.IsDefault,
               pr.IsActive
""";

    /// <summary>
    /// Job columns shared by the five job procedures. The names are unqualified, so they only work
    /// after a FROM dbo.PrintJobs that has no join. ClientTenantId is not among them, so callers
    /// never receive it.
    /// </summary>
    private const string PrintJobSelectColumns = """
               Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
               ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
               Copies, PaperProfile, PrintTemplate, PrintDensity, FontScale, LineWidthChars, SafeWidthMm,
               Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
""";

    /// <summary>
    /// The procedures reference the new columns, so the column batch has to run before any of them
    /// is created.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each ADD is guarded by COL_LENGTH, so a column that already exists is skipped and the
        // batch can run again without error. Because every column is NOT NULL with a named
        // default, existing rows receive the default value. For example, an existing job gets
        // PaperProfile 'Thermal80' and LineWidthChars 32.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.PrintRoutes', 'PrintTemplate') IS NULL
    ALTER TABLE dbo.PrintRoutes ADD PrintTemplate nvarchar(40) NOT NULL CONSTRAINT DF_PrintRoutes_PrintTemplate DEFAULT N'Standard';
IF COL_LENGTH('dbo.PrintRoutes', 'PrintDensity') IS NULL
    ALTER TABLE dbo.PrintRoutes ADD PrintDensity int NOT NULL CONSTRAINT DF_PrintRoutes_PrintDensity DEFAULT 3;
IF COL_LENGTH('dbo.PrintRoutes', 'FontScale') IS NULL
    ALTER TABLE dbo.PrintRoutes ADD FontScale int NOT NULL CONSTRAINT DF_PrintRoutes_FontScale DEFAULT 100;
IF COL_LENGTH('dbo.PrintRoutes', 'LineWidthChars') IS NULL
    ALTER TABLE dbo.PrintRoutes ADD LineWidthChars int NOT NULL CONSTRAINT DF_PrintRoutes_LineWidthChars DEFAULT 32;
IF COL_LENGTH('dbo.PrintRoutes', 'SafeWidthMm') IS NULL
    ALTER TABLE dbo.PrintRoutes ADD SafeWidthMm int NOT NULL CONSTRAINT DF_PrintRoutes_SafeWidthMm DEFAULT 0;

IF COL_LENGTH('dbo.PrintJobs', 'PaperProfile') IS NULL
    ALTER TABLE dbo.PrintJobs ADD PaperProfile nvarchar(40) NOT NULL CONSTRAINT DF_PrintJobs_PaperProfile DEFAULT N'Thermal80';
IF COL_LENGTH('dbo.PrintJobs', 'PrintTemplate') IS NULL
    ALTER TABLE dbo.PrintJobs ADD PrintTemplate nvarchar(40) NOT NULL CONSTRAINT DF_PrintJobs_PrintTemplate DEFAULT N'Standard';
IF COL_LENGTH('dbo.PrintJobs', 'PrintDensity') IS NULL
    ALTER TABLE dbo.PrintJobs ADD PrintDensity int NOT NULL CONSTRAINT DF_PrintJobs_PrintDensity DEFAULT 3;
IF COL_LENGTH('dbo.PrintJobs', 'FontScale') IS NULL
    ALTER TABLE dbo.PrintJobs ADD FontScale int NOT NULL CONSTRAINT DF_PrintJobs_FontScale DEFAULT 100;
IF COL_LENGTH('dbo.PrintJobs', 'LineWidthChars') IS NULL
    ALTER TABLE dbo.PrintJobs ADD LineWidthChars int NOT NULL CONSTRAINT DF_PrintJobs_LineWidthChars DEFAULT 32;
IF COL_LENGTH('dbo.PrintJobs', 'SafeWidthMm') IS NULL
    ALTER TABLE dbo.PrintJobs ADD SafeWidthMm int NOT NULL CONSTRAINT DF_PrintJobs_SafeWidthMm DEFAULT 0;
""");
        // CREATE OR ALTER PROCEDURE must be the first statement in its batch, so each procedure
        // goes in a separate Sql call instead of being joined into one string.
        migrationBuilder.Sql(PrintRouteGetProcedure);
        // The upsert applies the same clamping rules as job creation. Copies is forced into 1..10.
        // Density, font scale and line width fall back to 3, 100 and 32 when null or below range,
        // and are capped at 5, 130 and 48 above it. A font scale of 80 becomes 100, not 85. A
        // blank CounterName becomes 'All', while a blank StationName stays empty. An outlet
        // outside the client raises error 51000, which the CATCH block rolls back and rethrows.
        migrationBuilder.Sql(PrintRouteUpsertProcedure);
        migrationBuilder.Sql(PrintJobsCreateProcedure);
        migrationBuilder.Sql(PrintJobsGetPendingProcedure);
        migrationBuilder.Sql(PrintJobsClaimProcedure);
        migrationBuilder.Sql(PrintJobsGetRecentProcedure);
        migrationBuilder.Sql(PrintJobsUpdateStatusProcedure);
    }

    /// <summary>
    /// Each drop uses IF EXISTS, so a procedure that is already gone raises no error.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetPrintRoutes;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertPrintRoute;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_Create;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_GetPending;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_Claim;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_GetRecent;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_UpdateStatus;");
    }

    private const string PrintRouteGetProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetPrintRoutes
    @ClientTenantId int = NULL,
    @OutletId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT
""" + PrintRouteSelectColumns + """
        FROM dbo.PrintRoutes pr
        LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
        WHERE (@ClientTenantId IS NULL OR pr.ClientTenantId = @ClientTenantId)
          AND (@OutletId IS NULL OR pr.OutletId = @OutletId OR pr.OutletId IS NULL)
        ORDER BY pr.IsDefault DESC, pr.PrintType, pr.ServiceMode, pr.RouteName;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// An Id of 0 or less inserts a new route, and a positive Id updates that route. An update
    /// whose Id does not match the client changes nothing, and the final SELECT returns no row.
    /// The SELECT filters by Id and client, so it never returns another client's row.
    /// Out-of-range tuning values are clamped or reset here, so stored routes always stay within
    /// the same bounds as jobs.
    /// </summary>
    private const string PrintRouteUpsertProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertPrintRoute
    @Id int = 0,
    @ClientTenantId int = NULL,
    @OutletId int = NULL,
    @RouteName nvarchar(120),
    @PrintType nvarchar(40),
    @ServiceMode nvarchar(40) = N'All',
    @StationName nvarchar(80) = N'',
    @CounterName nvarchar(80) = N'',
    @CategoryIdsCsv nvarchar(500) = N'',
    @DeviceAlias nvarchar(120) = N'',
    @PrinterName nvarchar(160),
    @ConnectionType nvarchar(40),
    @Address nvarchar(250),
    @Copies int,
    @PaperProfile nvarchar(40),
    @PrintTemplate nvarchar(40) = N'Standard',
    @PrintDensity int = 3,
    @FontScale int = 100,
    @LineWidthChars int = 32,
    @SafeWidthMm int = 0,
    @IsDefault bit,
    @IsActive bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Copies = CASE WHEN @Copies IS NULL OR @Copies < 1 THEN 1 WHEN @Copies > 10 THEN 10 ELSE @Copies END;
        SET @PaperProfile = COALESCE(NULLIF(LTRIM(RTRIM(@PaperProfile)), N''), N'Thermal80');
        SET @PrintTemplate = COALESCE(NULLIF(LTRIM(RTRIM(@PrintTemplate)), N''), N'Standard');
        SET @PrintDensity = CASE WHEN @PrintDensity IS NULL OR @PrintDensity < 1 THEN 3 WHEN @PrintDensity > 5 THEN 5 ELSE @PrintDensity END;
        SET @FontScale = CASE WHEN @FontScale IS NULL OR @FontScale < 85 THEN 100 WHEN @FontScale > 130 THEN 130 ELSE @FontScale END;
        SET @LineWidthChars = CASE WHEN @LineWidthChars IS NULL OR @LineWidthChars < 24 THEN 32 WHEN @LineWidthChars > 48 THEN 48 ELSE @LineWidthChars END;
        SET @SafeWidthMm = CASE WHEN @SafeWidthMm IS NULL OR @SafeWidthMm < 0 THEN 0 WHEN @SafeWidthMm > 120 THEN 120 ELSE @SafeWidthMm END;
        SET @ServiceMode = COALESCE(NULLIF(LTRIM(RTRIM(@ServiceMode)), N''), N'All');
        SET @StationName = COALESCE(LTRIM(RTRIM(@StationName)), N'');
        SET @CounterName = COALESCE(NULLIF(LTRIM(RTRIM(@CounterName)), N''), N'All');
        SET @CategoryIdsCsv = COALESCE(LTRIM(RTRIM(@CategoryIdsCsv)), N'');
        SET @DeviceAlias = COALESCE(LTRIM(RTRIM(@DeviceAlias)), N'');

        IF @OutletId IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51000, 'Selected outlet was not found for this client.', 1;

        IF @IsDefault = 1
        BEGIN
            UPDATE dbo.PrintRoutes
            SET IsDefault = 0, UpdatedAt = SYSUTCDATETIME()
            WHERE (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
              AND ISNULL(OutletId, 0) = ISNULL(@OutletId, 0)
              AND PrintType = @PrintType
              AND ServiceMode = @ServiceMode
              AND CounterName = @CounterName
              AND Id <> ISNULL(@Id, 0);
        END

        IF @Id > 0
        BEGIN
            UPDATE dbo.PrintRoutes
            SET OutletId = @OutletId,
                RouteName = LTRIM(RTRIM(@RouteName)),
                PrintType = LTRIM(RTRIM(@PrintType)),
                ServiceMode = @ServiceMode,
                StationName = @StationName,
                CounterName = @CounterName,
                CategoryIdsCsv = @CategoryIdsCsv,
                DeviceAlias = @DeviceAlias,
                PrinterName = LTRIM(RTRIM(@PrinterName)),
                ConnectionType = LTRIM(RTRIM(@ConnectionType)),
                Address = COALESCE(@Address, ''),
                Copies = @Copies,
                PaperProfile = @PaperProfile,
                PrintTemplate = @PrintTemplate,
                PrintDensity = @PrintDensity,
                FontScale = @FontScale,
                LineWidthChars = @LineWidthChars,
                SafeWidthMm = @SafeWidthMm,
                IsDefault = @IsDefault,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);
        END
        ELSE
        BEGIN
            INSERT INTO dbo.PrintRoutes
                (ClientTenantId, OutletId, RouteName, PrintType, ServiceMode, StationName, CounterName, CategoryIdsCsv, DeviceAlias,
                 PrinterName, ConnectionType, Address, Copies, PaperProfile, PrintTemplate, PrintDensity, FontScale, LineWidthChars, SafeWidthMm,
                 IsDefault, IsActive, UpdatedAt)
            VALUES
                (@ClientTenantId, @OutletId, LTRIM(RTRIM(@RouteName)), LTRIM(RTRIM(@PrintType)), @ServiceMode, @StationName, @CounterName,
                 @CategoryIdsCsv, @DeviceAlias, LTRIM(RTRIM(@PrinterName)), LTRIM(RTRIM(@ConnectionType)),
                 COALESCE(@Address, ''), @Copies, @PaperProfile, @PrintTemplate, @PrintDensity, @FontScale, @LineWidthChars, @SafeWidthMm,
                 @IsDefault, @IsActive, SYSUTCDATETIME());
            SET @Id = SCOPE_IDENTITY();
        END

        SELECT
""" + PrintRouteSelectColumns + """
        FROM dbo.PrintRoutes pr
        LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
        WHERE pr.Id = @Id
          AND (@ClientTenantId IS NULL OR pr.ClientTenantId = @ClientTenantId);

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    private const string PrintJobsCreateProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_Create
    @ClientTenantId INT = NULL,
    @OutletId INT = NULL,
    @PrintRouteId INT = NULL,
    @PrintType NVARCHAR(40),
    @Title NVARCHAR(160),
    @HtmlContent NVARCHAR(MAX),
    @TextContent NVARCHAR(MAX),
    @ReferenceNumber NVARCHAR(60),
    @TableCode NVARCHAR(30),
    @Token NVARCHAR(40),
    @Status NVARCHAR(40),
    @Message NVARCHAR(500),
    @DispatchTarget NVARCHAR(250),
    @Copies INT,
    @PaperProfile NVARCHAR(40) = N'Thermal80',
    @PrintTemplate NVARCHAR(40) = N'Standard',
    @PrintDensity INT = 3,
    @FontScale INT = 100,
    @LineWidthChars INT = 32,
    @SafeWidthMm INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF @OutletId IS NOT NULL
           AND @ClientTenantId IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND ClientTenantId = @ClientTenantId)
            THROW 51000, 'Outlet is not available for this client.', 1;

        DECLARE @Now DATETIME2 = SYSUTCDATETIME();

        INSERT INTO dbo.PrintJobs
        (
            ClientTenantId, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
            ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget, Copies,
            PaperProfile, PrintTemplate, PrintDensity, FontScale, LineWidthChars, SafeWidthMm,
            Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
        )
        VALUES
        (
            @ClientTenantId, @OutletId, @PrintRouteId, LTRIM(RTRIM(@PrintType)), LTRIM(RTRIM(@Title)),
            @HtmlContent, @TextContent, LTRIM(RTRIM(@ReferenceNumber)), LTRIM(RTRIM(@TableCode)),
            LTRIM(RTRIM(@Token)), LTRIM(RTRIM(@Status)), LTRIM(RTRIM(@Message)),
            LTRIM(RTRIM(@DispatchTarget)), CASE WHEN @Copies < 1 THEN 1 WHEN @Copies > 10 THEN 10 ELSE @Copies END,
            COALESCE(NULLIF(LTRIM(RTRIM(@PaperProfile)), N''), N'Thermal80'),
            COALESCE(NULLIF(LTRIM(RTRIM(@PrintTemplate)), N''), N'Standard'),
            CASE WHEN @PrintDensity IS NULL OR @PrintDensity < 1 THEN 3 WHEN @PrintDensity > 5 THEN 5 ELSE @PrintDensity END,
            CASE WHEN @FontScale IS NULL OR @FontScale < 85 THEN 100 WHEN @FontScale > 130 THEN 130 ELSE @FontScale END,
            CASE WHEN @LineWidthChars IS NULL OR @LineWidthChars < 24 THEN 32 WHEN @LineWidthChars > 48 THEN 48 ELSE @LineWidthChars END,
            CASE WHEN @SafeWidthMm IS NULL OR @SafeWidthMm < 0 THEN 0 WHEN @SafeWidthMm > 120 THEN 120 ELSE @SafeWidthMm END,
            0, @Now, @Now,
            CASE WHEN @Status = 'Printed' THEN @Now ELSE NULL END,
            CASE WHEN @Status = 'Failed' THEN @Now ELSE NULL END
        );

        DECLARE @Id INT = SCOPE_IDENTITY();

        SELECT
""" + PrintJobSelectColumns + """
        FROM dbo.PrintJobs
        WHERE Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    private const string PrintJobsGetPendingProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_GetPending
    @ClientTenantId INT = NULL,
    @OutletId INT = NULL,
    @Take INT = 25
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Take = CASE WHEN @Take < 1 THEN 25 WHEN @Take > 100 THEN 100 ELSE @Take END;

        SELECT TOP (@Take)
""" + PrintJobSelectColumns + """
        FROM dbo.PrintJobs
        WHERE Status = 'Queued'
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
          AND (@OutletId IS NULL OR OutletId = @OutletId)
        ORDER BY CreatedAt ASC, Id ASC;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// The UPDATE only matches a row whose status is still Queued, so when two callers claim the
    /// same job, only the first changes it. The second gets a row count of 0 and returns with no
    /// result set. The caller must treat an empty result as "already taken or not found". The lock
    /// hints hold the row until commit. A blank bridge name gives the message 'Claimed by Print
    /// Bridge.'. Each successful claim adds one to Attempts.
    /// </summary>
    private const string PrintJobsClaimProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_Claim
    @ClientTenantId INT = NULL,
    @Id INT,
    @BridgeName NVARCHAR(120) = N''
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Now DATETIME2 = SYSUTCDATETIME();
        SET @BridgeName = COALESCE(NULLIF(LTRIM(RTRIM(@BridgeName)), N''), N'Print Bridge');

        UPDATE dbo.PrintJobs WITH (UPDLOCK, ROWLOCK)
        SET Status = N'Printing',
            Message = CONCAT(N'Claimed by ', @BridgeName, N'.'),
            Attempts = Attempts + 1,
            UpdatedAt = @Now
        WHERE Id = @Id
          AND Status = N'Queued'
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        IF @@ROWCOUNT = 0
        BEGIN
            COMMIT TRANSACTION;
            RETURN;
        END

        SELECT
""" + PrintJobSelectColumns + """
        FROM dbo.PrintJobs
        WHERE Id = @Id
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    private const string PrintJobsGetRecentProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_GetRecent
    @ClientTenantId INT = NULL,
    @OutletId INT = NULL,
    @Status NVARCHAR(40) = N'',
    @Take INT = 100
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Take = CASE WHEN @Take < 10 THEN 10 WHEN @Take > 300 THEN 300 ELSE @Take END;
        SET @Status = LTRIM(RTRIM(ISNULL(@Status, N'')));

        SELECT TOP (@Take)
""" + PrintJobSelectColumns + """
        FROM dbo.PrintJobs
        WHERE (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
          AND (@OutletId IS NULL OR OutletId = @OutletId)
          AND (@Status = N'' OR Status = @Status)
        ORDER BY CreatedAt DESC, Id DESC;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// Throws error 51000 when the job does not exist for the client. After that check, the final
    /// SELECT can filter by Id alone. The trimmed status is stored as given, and no set of allowed
    /// values is checked here. 'Printing' and 'Failed' each add one attempt, so a job that is
    /// claimed (1) and then marked Failed ends at 2. 'Printed' stamps PrintedAt and empties both
    /// content columns. PrintedAt and FailedAt otherwise keep their earlier values.
    /// </summary>
    private const string PrintJobsUpdateStatusProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_UpdateStatus
    @ClientTenantId INT = NULL,
    @Id INT,
    @Status NVARCHAR(40),
    @Message NVARCHAR(500) = N''
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Status = LTRIM(RTRIM(ISNULL(@Status, N'')));

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.PrintJobs
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
        )
            THROW 51000, 'Print job was not found.', 1;

        DECLARE @Now DATETIME2 = SYSUTCDATETIME();

        UPDATE dbo.PrintJobs
        SET Status = @Status,
            Message = LTRIM(RTRIM(ISNULL(@Message, N''))),
            Attempts = Attempts + CASE WHEN @Status IN (N'Printing', N'Failed') THEN 1 ELSE 0 END,
            UpdatedAt = @Now,
            PrintedAt = CASE WHEN @Status = N'Printed' THEN @Now ELSE PrintedAt END,
            FailedAt = CASE WHEN @Status = N'Failed' THEN @Now ELSE FailedAt END,
            HtmlContent = CASE WHEN @Status = N'Printed' THEN N'' ELSE HtmlContent END,
            TextContent = CASE WHEN @Status = N'Printed' THEN N'' ELSE TextContent END
        WHERE Id = @Id
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        SELECT
""" + PrintJobSelectColumns + """
        FROM dbo.PrintJobs
        WHERE Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";
}
