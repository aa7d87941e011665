/*
 * Backfills the outlet of queued print jobs from their print route, then replaces the stored
 * procedure that lists queued jobs so that jobs with no outlet also reach outlet-filtered callers.
 * Both procedure texts share one column list and differ only in the OutletId filter. Down
 * reinstalls the earlier text and leaves the backfilled rows as they are.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260822190000_StrengthenBarcodePrintJobPickup")]
public class StrengthenBarcodePrintJobPickup : Migration
{
    /// <summary>
    /// This list is spliced into both procedures through the $$ raw-string {{SelectColumns}}
    /// placeholder, so the two result shapes cannot drift apart.
    /// </summary>
    private const string SelectColumns = """
               Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
               ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
               Copies, PaperProfile, PrintTemplate, PrintDensity, FontScale, LineWidthChars, SafeWidthMm,
               Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
""";

    private const string PendingProcedure = $$"""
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

        SELECT TOP (@Take){{SelectColumns}}        FROM dbo.PrintJobs
        WHERE Status = N'Queued'
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
          AND (@OutletId IS NULL OR OutletId = @OutletId OR OutletId IS NULL)
        ORDER BY CreatedAt ASC, Id ASC;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    private const string PriorPendingProcedure = $$"""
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

        SELECT TOP (@Take){{SelectColumns}}        FROM dbo.PrintJobs
        WHERE Status = N'Queued'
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

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Runs before the procedure swap and touches only queued jobs that lack an outlet but
        // whose route has one. A blank or whitespace-only Message is replaced with a fixed text,
        // and jobs whose route has no outlet keep a NULL OutletId.
        migrationBuilder.Sql("""
UPDATE pj
SET pj.OutletId = pr.OutletId,
    pj.UpdatedAt = SYSUTCDATETIME(),
    pj.Message = CASE
        WHEN pj.Message IS NULL OR LTRIM(RTRIM(pj.Message)) = N''
            THEN N'Queued for outlet Print Bridge.'
        ELSE pj.Message
    END
FROM dbo.PrintJobs pj
INNER JOIN dbo.PrintRoutes pr ON pr.Id = pj.PrintRouteId
WHERE pj.Status = N'Queued'
  AND pj.OutletId IS NULL
  AND pr.OutletId IS NOT NULL;
""");

        migrationBuilder.Sql(PendingProcedure);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(PriorPendingProcedure);
    }
}
