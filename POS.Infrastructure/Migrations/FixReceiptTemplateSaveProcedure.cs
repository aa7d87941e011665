/*
 * Redefines the two SQL Server procedures behind the receipt template settings so they also read
 * and write a default paper profile. The settings are key/value rows in dbo.AppSettings under keys
 * starting with "Receipt.". The save procedure upserts every key and then calls the get procedure,
 * which pivots those rows into a single result row, so both procedures must agree on the key
 * names. Up installs the versions that include DefaultPaperProfile and Down reinstalls them
 * without it, using CREATE OR ALTER so either direction runs whether or not the procedures already
 * exist.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260707103000_FixReceiptTemplateSaveProcedure")]
    public class FixReceiptTemplateSaveProcedure : Migration
    {
        /// <summary>
        /// Each statement replaces the whole procedure body, so any column or parameter left out
        /// here disappears from the live procedure. Both procedures set XACT_ABORT, so a runtime
        /// error aborts the transaction, and the CATCH block rolls back whatever is still open
        /// before rethrowing.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each MAX(CASE ...) picks the one value stored for its key, and COALESCE supplies a
            // default when that key has no row. An aggregate without GROUP BY always yields one
            // row, so an empty AppSettings still returns a full set of defaults, such as
            // BusinessName "POSSystem" and DefaultPaperProfile "Thermal80". A flag reads as true
            // when its key is missing or holds "true", and as false for any other stored text such
            // as "1".
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetReceiptTemplateSettings
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.BusinessName' THEN [Value] END), N'POSSystem') AS BusinessName,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine1' THEN [Value] END), N'') AS AddressLine1,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine2' THEN [Value] END), N'') AS AddressLine2,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.PhoneNumber' THEN [Value] END), N'') AS PhoneNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumberLabel' THEN [Value] END), N'GSTIN') AS TaxNumberLabel,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumber' THEN [Value] END), N'') AS TaxNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.FooterText' THEN [Value] END), N'Thank you, visit again.') AS FooterText,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.DefaultPaperProfile' THEN [Value] END), N'Thermal80') AS DefaultPaperProfile,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowOutletName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowOutletName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowCustomerName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowCustomerName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowServiceMode' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowServiceMode,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowPaymentDetails' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowPaymentDetails,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowReprintLabel' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowReprintLabel
        FROM dbo.AppSettings
        WHERE [Key] LIKE N'Receipt.%';

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // Fields that have a fallback are trimmed first, so a blank BusinessName,
            // TaxNumberLabel, FooterText or DefaultPaperProfile is saved as its default; for
            // example, "   " becomes "", then NULL, then "Thermal80". Address, phone and tax
            // number are stored untrimmed, with only NULL turned into "". A bit of 1 becomes
            // "true", while 0 or NULL becomes "false". The MERGE updates existing keys and inserts
            // missing ones. The get procedure runs after COMMIT, so if it fails, the CATCH finds
            // no open transaction: the saved values stay committed and the error is rethrown.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveReceiptTemplateSettings
    @BusinessName nvarchar(160),
    @AddressLine1 nvarchar(250),
    @AddressLine2 nvarchar(250),
    @PhoneNumber nvarchar(40),
    @TaxNumberLabel nvarchar(40),
    @TaxNumber nvarchar(60),
    @FooterText nvarchar(250),
    @DefaultPaperProfile nvarchar(40),
    @ShowOutletName bit,
    @ShowCustomerName bit,
    @ShowServiceMode bit,
    @ShowPaymentDetails bit,
    @ShowReprintLabel bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Settings TABLE([Key] nvarchar(80) NOT NULL, [Value] nvarchar(500) NOT NULL);
        INSERT INTO @Settings([Key], [Value]) VALUES
        (N'Receipt.BusinessName', COALESCE(NULLIF(LTRIM(RTRIM(@BusinessName)), N''), N'POSSystem')),
        (N'Receipt.AddressLine1', COALESCE(@AddressLine1, N'')),
        (N'Receipt.AddressLine2', COALESCE(@AddressLine2, N'')),
        (N'Receipt.PhoneNumber', COALESCE(@PhoneNumber, N'')),
        (N'Receipt.TaxNumberLabel', COALESCE(NULLIF(LTRIM(RTRIM(@TaxNumberLabel)), N''), N'GSTIN')),
        (N'Receipt.TaxNumber', COALESCE(@TaxNumber, N'')),
        (N'Receipt.FooterText', COALESCE(NULLIF(LTRIM(RTRIM(@FooterText)), N''), N'Thank you, visit again.')),
        (N'Receipt.DefaultPaperProfile', COALESCE(NULLIF(LTRIM(RTRIM(@DefaultPaperProfile)), N''), N'Thermal80')),
        (N'Receipt.ShowOutletName', CASE WHEN @ShowOutletName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowCustomerName', CASE WHEN @ShowCustomerName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowServiceMode', CASE WHEN @ShowServiceMode = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowPaymentDetails', CASE WHEN @ShowPaymentDetails = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowReprintLabel', CASE WHEN @ShowReprintLabel = 1 THEN N'true' ELSE N'false' END);

        MERGE dbo.AppSettings AS target
        USING @Settings AS source
            ON target.[Key] = source.[Key]
        WHEN MATCHED THEN
            UPDATE SET [Value] = source.[Value], UpdatedAt = SYSUTCDATETIME()
        WHEN NOT MATCHED THEN
            INSERT ([Key], [Value], UpdatedAt) VALUES (source.[Key], source.[Value], SYSUTCDATETIME());

        COMMIT TRANSACTION;
        EXEC dbo.usp_OwnerAdmin_GetReceiptTemplateSettings;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }

        /// <summary>
        /// Down restores both procedures to their form without a paper profile. Rows already saved
        /// under Receipt.DefaultPaperProfile stay in AppSettings; the older get procedure does not
        /// read them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Uses the same pivot and defaults as the Up version, minus the DefaultPaperProfile
            // column.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetReceiptTemplateSettings
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.BusinessName' THEN [Value] END), N'POSSystem') AS BusinessName,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine1' THEN [Value] END), N'') AS AddressLine1,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine2' THEN [Value] END), N'') AS AddressLine2,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.PhoneNumber' THEN [Value] END), N'') AS PhoneNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumberLabel' THEN [Value] END), N'GSTIN') AS TaxNumberLabel,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumber' THEN [Value] END), N'') AS TaxNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.FooterText' THEN [Value] END), N'Thank you, visit again.') AS FooterText,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowOutletName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowOutletName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowCustomerName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowCustomerName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowServiceMode' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowServiceMode,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowPaymentDetails' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowPaymentDetails,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowReprintLabel' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowReprintLabel
        FROM dbo.AppSettings
        WHERE [Key] LIKE N'Receipt.%';

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // This save procedure takes twelve parameters with no @DefaultPaperProfile, so SQL
            // Server rejects a call that passes one. Otherwise its trimming, flag conversion,
            // upsert and final call to the get procedure match the Up version.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveReceiptTemplateSettings
    @BusinessName nvarchar(160),
    @AddressLine1 nvarchar(250),
    @AddressLine2 nvarchar(250),
    @PhoneNumber nvarchar(40),
    @TaxNumberLabel nvarchar(40),
    @TaxNumber nvarchar(60),
    @FooterText nvarchar(250),
    @ShowOutletName bit,
    @ShowCustomerName bit,
    @ShowServiceMode bit,
    @ShowPaymentDetails bit,
    @ShowReprintLabel bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Settings TABLE([Key] nvarchar(80) NOT NULL, [Value] nvarchar(500) NOT NULL);
        INSERT INTO @Settings([Key], [Value]) VALUES
        (N'Receipt.BusinessName', COALESCE(NULLIF(LTRIM(RTRIM(@BusinessName)), N''), N'POSSystem')),
        (N'Receipt.AddressLine1', COALESCE(@AddressLine1, N'')),
        (N'Receipt.AddressLine2', COALESCE(@AddressLine2, N'')),
        (N'Receipt.PhoneNumber', COALESCE(@PhoneNumber, N'')),
        (N'Receipt.TaxNumberLabel', COALESCE(NULLIF(LTRIM(RTRIM(@TaxNumberLabel)), N''), N'GSTIN')),
        (N'Receipt.TaxNumber', COALESCE(@TaxNumber, N'')),
        (N'Receipt.FooterText', COALESCE(NULLIF(LTRIM(RTRIM(@FooterText)), N''), N'Thank you, visit again.')),
        (N'Receipt.ShowOutletName', CASE WHEN @ShowOutletName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowCustomerName', CASE WHEN @ShowCustomerName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowServiceMode', CASE WHEN @ShowServiceMode = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowPaymentDetails', CASE WHEN @ShowPaymentDetails = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowReprintLabel', CASE WHEN @ShowReprintLabel = 1 THEN N'true' ELSE N'false' END);

        MERGE dbo.AppSettings AS target
        USING @Settings AS source
            ON target.[Key] = source.[Key]
        WHEN MATCHED THEN
            UPDATE SET [Value] = source.[Value], UpdatedAt = SYSUTCDATETIME()
        WHEN NOT MATCHED THEN
            INSERT ([Key], [Value], UpdatedAt) VALUES (source.[Key], source.[Value], SYSUTCDATETIME());

        COMMIT TRANSACTION;
        EXEC dbo.usp_OwnerAdmin_GetReceiptTemplateSettings;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }
    }
}
