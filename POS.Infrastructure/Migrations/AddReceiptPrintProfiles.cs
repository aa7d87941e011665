/*
 * Adds a paper profile to each print route and a receipt-wide default paper profile setting, then
 * rewrites four owner-admin stored procedures so they read and write both. Up adds the
 * PrintRoutes.PaperProfile column, fills it in from each row's print type, seeds the
 * Receipt.DefaultPaperProfile row in AppSettings if it is absent, and then replaces the
 * procedures. The column comes first because SQL Server checks column names on existing tables
 * when it compiles a procedure. Down puts back procedure bodies that leave the profile out,
 * deletes the setting row and drops the column last. Each procedure does its work inside a
 * transaction, rolls back on error and rethrows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to PosDbContext. The Migration attribute gives the
/// id that EF Core uses to order it among the other migrations and to record it in the history
/// table once it has been applied.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260707100000_AddReceiptPrintProfiles")]
public class AddReceiptPrintProfiles : Migration
{
    /// <summary>
    /// The order of steps matters. The column is created and filled before any procedure that
    /// selects or writes pr.PaperProfile is compiled. The setting row is seeded before the settings
    /// procedures that read it are replaced. Every procedure is written with CREATE OR ALTER, so
    /// running Up again on a database that already has them replaces their bodies instead of
    /// failing.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is NOT NULL with a default, SQL Server stores Thermal80 on every
        // existing PrintRoutes row as it adds the column. As a result, every row already present
        // matches the Thermal80 branch of the backfill filter below. The 40-character limit
        // matches the nvarchar(40) @PaperProfile and @DefaultPaperProfile parameters of the
        // procedures below.
        migrationBuilder.AddColumn<string>(
            name: "PaperProfile",
            table: "PrintRoutes",
            type: "nvarchar(40)",
            maxLength: 40,
            nullable: false,
            defaultValue: "Thermal80");

        // Backfills a profile by print type. Receipt, KOT, Kitchen and CashDrawer routes get
        // Thermal80, and every other type gets A4. Only rows that hold the Thermal80 column default,
        // or a profile that is null or blank after trimming, are touched.
        migrationBuilder.Sql("""
            UPDATE dbo.PrintRoutes
            SET PaperProfile =
                CASE
                    WHEN PrintType IN (N'Receipt', N'KOT', N'Kitchen', N'CashDrawer') THEN N'Thermal80'
                    ELSE N'A4'
                END
            WHERE PaperProfile IS NULL OR LTRIM(RTRIM(PaperProfile)) = N'' OR PaperProfile = N'Thermal80';
            """);

        // Seeds the receipt-wide default only when no row with that key exists. A value already
        // stored is kept, and running this statement a second time inserts nothing. UpdatedAt is
        // stamped in UTC, the same way as the MERGE in the save procedure.
        migrationBuilder.Sql("""
            IF NOT EXISTS (SELECT 1 FROM dbo.AppSettings WHERE [Key] = N'Receipt.DefaultPaperProfile')
            BEGIN
                INSERT INTO dbo.AppSettings([Key], [Value], UpdatedAt)
                VALUES (N'Receipt.DefaultPaperProfile', N'Thermal80', SYSUTCDATETIME());
            END
            """);

        // Pivots the key/value rows whose key starts with Receipt. into one wide row, one
        // MAX(CASE) per key. An aggregate without GROUP BY yields exactly one row even when no
        // keys match, so callers always get a row, then filled with the defaults. Each Show flag
        // reads as 1 when its key is missing or holds 'true', and as 0 for any other stored value.
        // For example, a stored 'false' gives 0, and an absent ShowReprintLabel gives 1.
        // DefaultPaperProfile is the column this migration adds.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetReceiptTemplateSettings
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
            END
            """);

        // Builds every receipt key and its value in a table variable, then MERGEs them into
        // AppSettings. Keys that exist are updated, keys that are missing are inserted, and both
        // get a UTC UpdatedAt. BusinessName, TaxNumberLabel, FooterText and DefaultPaperProfile
        // are trimmed, and a null or blank value falls back to its default. For example, '  '
        // becomes Thermal80. Address, phone and tax number only turn null into an empty string. A
        // bit of 1 is stored as 'true', and 0 or null as 'false'. After COMMIT it calls the read
        // procedure, so the caller receives the stored settings as one result set.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveReceiptTemplateSettings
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
            END
            """);

        // Lists print routes, now with PaperProfile. A null @ClientTenantId skips the tenant
        // filter. A given @OutletId returns that outlet's routes plus the routes with no outlet.
        // For example, @OutletId = 5 returns the routes of outlet 5 and every route whose OutletId
        // is null. OutletName is 'All outlets' for a route with no outlet and empty when the
        // outlet row is not found. Default routes sort first, then the rows are ordered by print
        // type and route name.
        migrationBuilder.Sql("""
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

                    SELECT pr.Id,
                           pr.OutletId,
                           ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
                           pr.RouteName,
                           pr.PrintType,
                           pr.PrinterName,
                           pr.ConnectionType,
                           pr.Address,
                           pr.Copies,
                           pr.PaperProfile,
                           pr.IsDefault,
                           pr.IsActive
                    FROM dbo.PrintRoutes pr
                    LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
                    WHERE (@ClientTenantId IS NULL OR pr.ClientTenantId = @ClientTenantId)
                      AND (@OutletId IS NULL OR pr.OutletId = @OutletId OR pr.OutletId IS NULL)
                    ORDER BY pr.IsDefault DESC, pr.PrintType, pr.RouteName;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """);

        // Clamps Copies to the range 1 to 10: null or 0 becomes 1, 25 becomes 10 and 3 stays 3. A
        // null or blank PaperProfile becomes Thermal80. An outlet that is not in the tenant raises
        // error 51000, and XACT_ABORT then rolls back. When the route is marked default, it clears
        // IsDefault on the other routes with the same tenant, outlet and print type first. ISNULL
        // maps a null outlet to 0, so routes with no outlet form one group. An Id above 0 updates
        // that row within the tenant, and any other Id inserts a row and takes the new id from
        // SCOPE_IDENTITY. The final SELECT returns the saved row, and it returns no row if the
        // update matched nothing.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertPrintRoute
                @Id int = 0,
                @ClientTenantId int = NULL,
                @OutletId int = NULL,
                @RouteName nvarchar(120),
                @PrintType nvarchar(40),
                @PrinterName nvarchar(160),
                @ConnectionType nvarchar(40),
                @Address nvarchar(250),
                @Copies int,
                @PaperProfile nvarchar(40),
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
                          AND Id <> ISNULL(@Id, 0);
                    END

                    IF @Id > 0
                    BEGIN
                        UPDATE dbo.PrintRoutes
                        SET OutletId = @OutletId,
                            RouteName = LTRIM(RTRIM(@RouteName)),
                            PrintType = LTRIM(RTRIM(@PrintType)),
                            PrinterName = LTRIM(RTRIM(@PrinterName)),
                            ConnectionType = LTRIM(RTRIM(@ConnectionType)),
                            Address = COALESCE(@Address, ''),
                            Copies = @Copies,
                            PaperProfile = @PaperProfile,
                            IsDefault = @IsDefault,
                            IsActive = @IsActive,
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @Id
                          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);
                    END
                    ELSE
                    BEGIN
                        INSERT INTO dbo.PrintRoutes
                            (ClientTenantId, OutletId, RouteName, PrintType, PrinterName, ConnectionType, Address, Copies, PaperProfile, IsDefault, IsActive, UpdatedAt)
                        VALUES
                            (@ClientTenantId, @OutletId, LTRIM(RTRIM(@RouteName)), LTRIM(RTRIM(@PrintType)), LTRIM(RTRIM(@PrinterName)), LTRIM(RTRIM(@ConnectionType)),
                             COALESCE(@Address, ''), @Copies, @PaperProfile, @IsDefault, @IsActive, SYSUTCDATETIME());
                        SET @Id = SCOPE_IDENTITY();
                    END

                    SELECT pr.Id,
                           pr.OutletId,
                           ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
                           pr.RouteName,
                           pr.PrintType,
                           pr.PrinterName,
                           pr.ConnectionType,
                           pr.Address,
                           pr.Copies,
                           pr.PaperProfile,
                           pr.IsDefault,
                           pr.IsActive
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
            """);
    }

    /// <summary>
    /// Reverses Up in the opposite direction. Every procedure is replaced with a body that neither
    /// reads nor writes PaperProfile or the default-profile key before the column is dropped. This
    /// means no procedure left behind selects a column that no longer exists.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Restores the read procedure without the DefaultPaperProfile column. The result row goes
        // back to the business details, the tax label, the footer and the five Show flags. These
        // use the same pivot and the same defaults as in Up.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetReceiptTemplateSettings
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
            END
            """);

        // Restores the save procedure without the @DefaultPaperProfile parameter and without
        // writing that key. The trimming, the defaults, the MERGE and the call back into the read
        // procedure after COMMIT otherwise match Up.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveReceiptTemplateSettings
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
            END
            """);

        // Deletes the seeded default-profile row. From this point no procedure reads or writes
        // that key, so nothing restores it until Up runs again.
        migrationBuilder.Sql("""
            DELETE FROM dbo.AppSettings WHERE [Key] = N'Receipt.DefaultPaperProfile';
            """);

        // Restores the route listing without PaperProfile. The tenant and outlet filters, the 'All
        // outlets' label and the order (defaults first, then print type and route name) stay the
        // same as in Up.
        migrationBuilder.Sql("""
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

                    SELECT pr.Id,
                           pr.OutletId,
                           ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
                           pr.RouteName,
                           pr.PrintType,
                           pr.PrinterName,
                           pr.ConnectionType,
                           pr.Address,
                           pr.Copies,
                           pr.IsDefault,
                           pr.IsActive
                    FROM dbo.PrintRoutes pr
                    LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
                    WHERE (@ClientTenantId IS NULL OR pr.ClientTenantId = @ClientTenantId)
                      AND (@OutletId IS NULL OR pr.OutletId = @OutletId OR pr.OutletId IS NULL)
                    ORDER BY pr.IsDefault DESC, pr.PrintType, pr.RouteName;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """);

        // Restores the upsert without the @PaperProfile parameter. It keeps the same Copies clamp
        // to 1 through 10, the same check that raises 51000 for an outlet outside the tenant, and
        // the same clearing of other defaults per tenant, outlet and print type. It also keeps the
        // same update-or-insert choice on Id and the same read-back of the saved row, none of
        // which touches the profile column.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertPrintRoute
                @Id int = 0,
                @ClientTenantId int = NULL,
                @OutletId int = NULL,
                @RouteName nvarchar(120),
                @PrintType nvarchar(40),
                @PrinterName nvarchar(160),
                @ConnectionType nvarchar(40),
                @Address nvarchar(250),
                @Copies int,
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
                          AND Id <> ISNULL(@Id, 0);
                    END

                    IF @Id > 0
                    BEGIN
                        UPDATE dbo.PrintRoutes
                        SET OutletId = @OutletId,
                            RouteName = LTRIM(RTRIM(@RouteName)),
                            PrintType = LTRIM(RTRIM(@PrintType)),
                            PrinterName = LTRIM(RTRIM(@PrinterName)),
                            ConnectionType = LTRIM(RTRIM(@ConnectionType)),
                            Address = COALESCE(@Address, ''),
                            Copies = @Copies,
                            IsDefault = @IsDefault,
                            IsActive = @IsActive,
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @Id
                          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);
                    END
                    ELSE
                    BEGIN
                        INSERT INTO dbo.PrintRoutes
                            (ClientTenantId, OutletId, RouteName, PrintType, PrinterName, ConnectionType, Address, Copies, IsDefault, IsActive, UpdatedAt)
                        VALUES
                            (@ClientTenantId, @OutletId, LTRIM(RTRIM(@RouteName)), LTRIM(RTRIM(@PrintType)), LTRIM(RTRIM(@PrinterName)), LTRIM(RTRIM(@ConnectionType)),
                             COALESCE(@Address, ''), @Copies, @IsDefault, @IsActive, SYSUTCDATETIME());
                        SET @Id = SCOPE_IDENTITY();
                    END

                    SELECT pr.Id,
                           pr.OutletId,
                           ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
                           pr.RouteName,
                           pr.PrintType,
                           pr.PrinterName,
                           pr.ConnectionType,
                           pr.Address,
                           pr.Copies,
                           pr.IsDefault,
                           pr.IsActive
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
            """);

        // Runs last, after all four procedures have stopped naming the column, so that no
        // procedure body still refers to PrintRoutes.PaperProfile. Dropping the column discards
        // the profile stored on every route, so applying Up again backfills each profile from its
        // print type.
        migrationBuilder.DropColumn(
            name: "PaperProfile",
            table: "PrintRoutes");
    }
}
