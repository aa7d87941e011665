/*
 * Installs and removes a SQL Server stored procedure that claims one queued print job for a print
 * bridge in a single transaction, returning the job's row only when the claim succeeds.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Data.PosDbContext))]
[Migration("20260705173000_AddPrintJobClaimProcedure")]
public class AddPrintJobClaimProcedure : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The update matches only rows still Queued and holds an update lock, so when two bridges
        // race for one Id only one gets the row; the other sees zero rows affected and receives no
        // result set. A blank or whitespace bridge name becomes Print Bridge, a null tenant
        // matches any tenant, and any error rolls back and rethrows.
        migrationBuilder.Sql("""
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

        SELECT Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
               ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
               Copies, Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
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
""", suppressTransaction: false);
    }

    /// <summary>
    /// IF EXISTS lets this rollback succeed even when the procedure is already gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_Claim;", suppressTransaction: false);
    }
}
