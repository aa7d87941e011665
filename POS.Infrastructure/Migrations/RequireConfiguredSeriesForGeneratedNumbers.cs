/*
 * Redefines the stored procedure that hands out the next KOT or invoice number for an outlet. Up
 * makes it fail unless the outlet already has an active series settings row. Down restores a
 * definition that creates a default settings row on demand. Each call checks that the outlet
 * belongs to the tenant, locks that outlet's settings row, reads the prefix, counter and padding,
 * and increments the counter. It then returns the formatted number, all inside one transaction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260627134500_RequireConfiguredSeriesForGeneratedNumbers")]
    public class RequireConfiguredSeriesForGeneratedNumbers : Migration
    {
        /// <summary>
        /// Swaps in the stricter procedure body. CREATE OR ALTER lets the same statement run
        /// whether or not the procedure already exists.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NULL @ClientTenantId skips the tenant filter. UPDLOCK with HOLDLOCK keeps the
            // settings row locked until commit, so concurrent callers queue and cannot read the
            // same counter value. Only KOT and INVOICE are accepted, in any case, and anything
            // else throws 51006. If the prefix is INV, the counter is 42 and the padding is 5, the
            // result is INV-00042. A counter of 123456 is never truncated and gives INV-123456.
            // XACT_ABORT and the CATCH block roll back the increment before rethrowing.
            migrationBuilder.Sql(
                """
                CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
                    @OutletId INT,
                    @SeriesType NVARCHAR(20),
                    @ClientTenantId INT = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET XACT_ABORT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    BEGIN TRY
                        BEGIN TRANSACTION;

                        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
                            THROW 51002, 'Outlet was not found for this client.', 1;

                        IF NOT EXISTS (
                            SELECT 1
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1)
                            THROW 51005, 'Active invoice and KOT series settings were not found for this outlet.', 1;

                        DECLARE
                            @Prefix NVARCHAR(12),
                            @NextNumber BIGINT,
                            @Padding INT,
                            @Digits NVARCHAR(20),
                            @GeneratedNumber NVARCHAR(40);

                        IF UPPER(@SeriesType) = N'KOT'
                        BEGIN
                            SELECT
                                @Prefix = KotPrefix,
                                @NextNumber = NextKotNumber,
                                @Padding = KotPadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextKotNumber = NextKotNumber + 1,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END
                        ELSE IF UPPER(@SeriesType) = N'INVOICE'
                        BEGIN
                            SELECT
                                @Prefix = InvoicePrefix,
                                @NextNumber = NextInvoiceNumber,
                                @Padding = InvoicePadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextInvoiceNumber = NextInvoiceNumber + 1,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END
                        ELSE
                        BEGIN
                            THROW 51006, 'Unsupported series type.', 1;
                        END

                        SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
                        SET @GeneratedNumber = CONCAT(@Prefix, '-', CASE
                            WHEN LEN(@Digits) >= @Padding THEN @Digits
                            ELSE RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding)
                        END);

                        COMMIT TRANSACTION;

                        SELECT @GeneratedNumber AS GeneratedNumber;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END;
                """);
        }

        /// <summary>
        /// Puts back the lenient procedure body, which has no 51005 or 51006 checks.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // When no settings row exists for the outlet, one is inserted with only ClientTenantId
            // and OutletId, so every other column takes its table default. The HOLDLOCK range lock
            // on the check stops two callers from both inserting. The later reads still filter on
            // IsActive = 1, so an outlet whose only row is inactive still gets error 51003 or
            // 51004. Any series type other than KOT, including unknown values, draws from the
            // invoice counter. The padding, locking and rollback behave as in Up.
            migrationBuilder.Sql(
                """
                CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
                    @OutletId INT,
                    @SeriesType NVARCHAR(20),
                    @ClientTenantId INT = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET XACT_ABORT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    BEGIN TRY
                        BEGIN TRANSACTION;

                        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
                            THROW 51002, 'Outlet was not found for this client.', 1;

                        IF NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId)) WHERE OutletId = @OutletId)
                        BEGIN
                            INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId)
                            SELECT ClientTenantId, Id
                            FROM dbo.Outlets
                            WHERE Id = @OutletId;
                        END

                        DECLARE
                            @Prefix NVARCHAR(12),
                            @NextNumber BIGINT,
                            @Padding INT,
                            @Digits NVARCHAR(20),
                            @GeneratedNumber NVARCHAR(40);

                        IF UPPER(@SeriesType) = N'KOT'
                        BEGIN
                            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextKotNumber = NextKotNumber + 1, UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END
                        ELSE
                        BEGIN
                            SELECT @Prefix = InvoicePrefix, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextInvoiceNumber = NextInvoiceNumber + 1, UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END

                        SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
                        SET @GeneratedNumber = CONCAT(@Prefix, '-', CASE
                            WHEN LEN(@Digits) >= @Padding THEN @Digits
                            ELSE RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding)
                        END);

                        COMMIT TRANSACTION;

                        SELECT @GeneratedNumber AS GeneratedNumber;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END;
                """);
        }
    }
}
