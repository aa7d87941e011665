/*
 * Moves invoice and KOT series settings onto the outlet's client as their tenant scope. Up fills
 * in missing tenants once, then installs a listing procedure. That procedure runs three steps in
 * one transaction: it repeats the backfill, seeds default series rows ('INV', 'KOT', starting at
 * 1, padded to 6 and 4) for active outlets that have none, and returns rows with previews filtered
 * by the outlet's client. Previews left-pad the next number to its padding, so 42 at padding 6
 * gives INV-000042. A number already at least as long, such as 1234567, is shown unpadded. Down
 * reinstalls the older listing and leaves the data unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Fills in ClientTenantId on series settings rows from their outlet, and changes the settings
    /// listing to scope by the outlet's client instead of the row's own ClientTenantId.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260627140500_BackfillInvoiceSeriesTenantScope")]
    public class BackfillInvoiceSeriesTenantScope : Migration
    {
        /// <summary>
        /// DateAwareOutletSeries's Down restores this definition.
        /// </summary>
        internal const string GetInvoiceSeriesSettingsSql = """
                CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
                    @ClientTenantId INT = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET XACT_ABORT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    BEGIN TRY
                        BEGIN TRANSACTION;

                        UPDATE s
                        SET ClientTenantId = o.ClientTenantId,
                            UpdatedAt = SYSUTCDATETIME()
                        FROM dbo.InvoiceSeriesSettings s
                        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
                        WHERE s.ClientTenantId IS NULL
                          AND o.ClientTenantId IS NOT NULL
                          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
                        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1
                        FROM dbo.Outlets o
                        WHERE o.IsActive = 1
                          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

                        SELECT
                            s.Id,
                            s.OutletId,
                            o.Name AS OutletName,
                            o.Code AS OutletCode,
                            s.InvoicePrefix,
                            s.NextInvoiceNumber,
                            s.InvoicePadding,
                            s.KotPrefix,
                            s.NextKotNumber,
                            s.KotPadding,
                            s.ResetFrequency,
                            s.IsActive,
                            CONCAT(s.InvoicePrefix, '-', CASE
                                WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber)
                                ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)
                            END) AS InvoicePreview,
                            CONCAT(s.KotPrefix, '-', CASE
                                WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), s.NextKotNumber)
                                ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)
                            END) AS KotPreview
                        FROM dbo.InvoiceSeriesSettings s
                        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
                        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                        ORDER BY o.Name;

                        COMMIT TRANSACTION;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END;
                """;

        /// <summary>
        /// The one-off backfill updates only rows whose tenant is still NULL and whose outlet has a
        /// tenant. Rows that already hold a tenant are never overwritten, even if it differs from
        /// the outlet's tenant.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This one-off pass takes no client parameter, so it repairs rows for every client at
            // once. The inner join skips any settings row whose OutletId matches no outlet, and
            // that row keeps its NULL tenant. Each repaired row also gets a fresh UTC UpdatedAt.
            migrationBuilder.Sql(
                """
                UPDATE s
                SET ClientTenantId = o.ClientTenantId,
                    UpdatedAt = SYSUTCDATETIME()
                FROM dbo.InvoiceSeriesSettings s
                INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
                WHERE s.ClientTenantId IS NULL
                  AND o.ClientTenantId IS NOT NULL;
                """);

            // The listing procedure repeats the same backfill before reading. This covers
            // NULL-tenant rows written after this migration runs, so they are not left out of the
            // client-filtered result. A NULL @ClientTenantId repairs and returns rows for every
            // client.
            migrationBuilder.Sql(GetInvoiceSeriesSettingsSql);
        }

        /// <summary>
        /// Restores the listing that filters on s.ClientTenantId. Under that filter, rows still
        /// holding a NULL tenant are hidden whenever a client id is passed. Rows already backfilled
        /// by Up keep their tenant.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This body matches GetInvoiceSeriesSettingsSql except in two places: it has no
            // backfill UPDATE, and its final filter is on s.ClientTenantId. The seeding INSERT
            // checks only OutletId, so an outlet that already has a NULL-tenant row gets no new
            // row. For example, take outlet 3 of client 5 whose settings row has a NULL tenant. A
            // call with @ClientTenantId = 5 seeds nothing for outlet 3, and the row is then
            // filtered out, so outlet 3 is missing from the result. A call with NULL still lists
            // it.
            migrationBuilder.Sql(
                """
                CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
                    @ClientTenantId INT = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET XACT_ABORT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    BEGIN TRY
                        BEGIN TRANSACTION;

                        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
                        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1
                        FROM dbo.Outlets o
                        WHERE o.IsActive = 1
                          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

                        SELECT
                            s.Id,
                            s.OutletId,
                            o.Name AS OutletName,
                            o.Code AS OutletCode,
                            s.InvoicePrefix,
                            s.NextInvoiceNumber,
                            s.InvoicePadding,
                            s.KotPrefix,
                            s.NextKotNumber,
                            s.KotPadding,
                            s.ResetFrequency,
                            s.IsActive,
                            CONCAT(s.InvoicePrefix, '-', CASE
                                WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber)
                                ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)
                            END) AS InvoicePreview,
                            CONCAT(s.KotPrefix, '-', CASE
                                WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), s.NextKotNumber)
                                ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)
                            END) AS KotPreview
                        FROM dbo.InvoiceSeriesSettings s
                        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
                        WHERE (@ClientTenantId IS NULL OR s.ClientTenantId = @ClientTenantId)
                        ORDER BY o.Name;

                        COMMIT TRANSACTION;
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
