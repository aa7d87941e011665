/*
 * Changes the print-job status procedure so that a job marked Printed loses its HTML and text
 * bodies. It then blanks those bodies on rows that are already Printed, and adds a purge procedure
 * that deletes old finished and failed jobs in capped batches. Up replaces
 * usp_PrintJobs_UpdateStatus first, then runs the one-off backfill, then creates
 * usp_PrintJobs_Purge. Both procedures run in one transaction with XACT_ABORT, and on error they
 * roll back and rethrow. Down drops the purge procedure and restores the earlier status procedure,
 * which keeps content after printing; bodies blanked by Up are not brought back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Data.PosDbContext))]
[Migration("20260706161000_AddPrintJobRetentionCleanup")]
public class AddPrintJobRetentionCleanup : Migration
{
    /// <summary>
    /// Each Sql call runs as its own batch, which CREATE OR ALTER PROCEDURE needs because it must
    /// be the first statement in its batch.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The status is trimmed, and a null becomes an empty string, before any comparison, so '
        // Printed ' counts as Printed. A missing id, or one owned by another tenant when
        // @ClientTenantId is given, raises error 51000 and the catch rolls back. Printing and
        // Failed each add one to Attempts. Printed stamps PrintedAt and empties HtmlContent and
        // TextContent, while Failed stamps FailedAt. The final SELECT filters only by Id because
        // the tenant check already passed inside the same transaction.
        migrationBuilder.Sql("""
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
                    BEGIN
                        THROW 51000, 'Print job was not found.', 1;
                    END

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

                    SELECT Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
                           ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
                           Copies, Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
                    FROM dbo.PrintJobs
                    WHERE Id = @Id;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """);

        // Brings existing rows in line with the new rule by blanking the bodies of jobs already in
        // Printed status. NULLIF turns an empty body into NULL, so the filter touches only rows
        // where at least one body is non-empty and leaves blank or NULL rows alone.
        migrationBuilder.Sql("""
            UPDATE dbo.PrintJobs
            SET HtmlContent = N'',
                TextContent = N''
            WHERE Status = N'Printed'
              AND (NULLIF(HtmlContent, N'') IS NOT NULL OR NULLIF(TextContent, N'') IS NOT NULL);
            """);

        // Arguments below 1 fall back to their defaults and those above the caps are lowered, so
        // @PrintedRetentionHours 0 becomes 24 and 1000 becomes 720. Printed, Browser Preview and
        // Browser Fallback jobs are deleted once UpdatedAt is older than the hour window; with 24
        // hours and now at noon, a job last updated before noon the previous day goes. Failed jobs
        // are aged by FailedAt, then UpdatedAt, then CreatedAt. Other statuses are kept. TOP
        // deletes in no fixed order, so a backlog above @MaxRows needs repeated calls. The result
        // row counts the deleted ids.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_Purge
                @ClientTenantId INT = NULL,
                @OutletId INT = NULL,
                @PrintedRetentionHours INT = 24,
                @FailedRetentionDays INT = 7,
                @MaxRows INT = 5000
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    SET @PrintedRetentionHours = CASE
                        WHEN @PrintedRetentionHours < 1 THEN 24
                        WHEN @PrintedRetentionHours > 720 THEN 720
                        ELSE @PrintedRetentionHours
                    END;
                    SET @FailedRetentionDays = CASE
                        WHEN @FailedRetentionDays < 1 THEN 7
                        WHEN @FailedRetentionDays > 90 THEN 90
                        ELSE @FailedRetentionDays
                    END;
                    SET @MaxRows = CASE
                        WHEN @MaxRows < 1 THEN 5000
                        WHEN @MaxRows > 50000 THEN 50000
                        ELSE @MaxRows
                    END;

                    DECLARE @Now DATETIME2 = SYSUTCDATETIME();
                    DECLARE @Deleted TABLE (Id INT NOT NULL);

                    DELETE TOP (@MaxRows) pj
                        OUTPUT DELETED.Id INTO @Deleted
                    FROM dbo.PrintJobs pj
                    WHERE (@ClientTenantId IS NULL OR pj.ClientTenantId = @ClientTenantId)
                      AND (@OutletId IS NULL OR pj.OutletId = @OutletId)
                      AND (
                            (pj.Status IN (N'Printed', N'Browser Preview', N'Browser Fallback')
                                AND pj.UpdatedAt < DATEADD(HOUR, -@PrintedRetentionHours, @Now))
                            OR (pj.Status = N'Failed'
                                AND COALESCE(pj.FailedAt, pj.UpdatedAt, pj.CreatedAt) < DATEADD(DAY, -@FailedRetentionDays, @Now))
                          );

                    SELECT COUNT(1) AS DeletedRows FROM @Deleted;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_Purge;");
        // In this earlier body a Printed status keeps HtmlContent and TextContent, and a null
        // @Status or @Message is not turned into an empty string. The Attempts, PrintedAt and
        // FailedAt checks also compare the untrimmed @Status.
        migrationBuilder.Sql("""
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

                    IF NOT EXISTS (
                        SELECT 1
                        FROM dbo.PrintJobs
                        WHERE Id = @Id
                          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
                    )
                    BEGIN
                        THROW 51000, 'Print job was not found.', 1;
                    END

                    DECLARE @Now DATETIME2 = SYSUTCDATETIME();

                    UPDATE dbo.PrintJobs
                    SET Status = LTRIM(RTRIM(@Status)),
                        Message = LTRIM(RTRIM(@Message)),
                        Attempts = Attempts + CASE WHEN @Status IN ('Printing', 'Failed') THEN 1 ELSE 0 END,
                        UpdatedAt = @Now,
                        PrintedAt = CASE WHEN @Status = 'Printed' THEN @Now ELSE PrintedAt END,
                        FailedAt = CASE WHEN @Status = 'Failed' THEN @Now ELSE FailedAt END
                    WHERE Id = @Id
                      AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

                    SELECT Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
                           ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
                           Copies, Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
                    FROM dbo.PrintJobs
                    WHERE Id = @Id;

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
