/*
 * Reshapes the invoice and KOT series tables on SQL Server and redefines the stored procedures
 * that read, save and hand out series numbers. Up first widens both counters to BIGINT and deletes
 * duplicate series rows so each outlet keeps one. It then adds unique indexes on the series outlet
 * and on invoice numbers. The later batches define procedures that rely on that one-row-per-outlet
 * rule through lock and index hints. All three procedures format numbers the same way: prefix, a
 * hyphen, then the counter left-padded with zeros to the padding width. Down drops the added
 * indexes and narrows the counters back to INT.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// EF Core migration bound to PosDbContext whose Up and Down each issue raw SQL through
    /// MigrationBuilder.Sql. Every call passes suppressTransaction: false, so each batch runs
    /// inside the migration's transaction.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260627121000_HardenInvoiceKotSeriesNumbers")]
    public class HardenInvoiceKotSeriesNumbers : Migration
    {
        /// <summary>
        /// DateAwareOutletSeries's Down restores this definition.
        /// </summary>
        internal const string UpsertInvoiceSeriesSettingsSql = @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id INT,
    @OutletId INT,
    @InvoicePrefix NVARCHAR(12),
    @NextInvoiceNumber BIGINT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(12),
    @NextKotNumber BIGINT,
    @KotPadding INT,
    @ResetFrequency NVARCHAR(20),
    @IsActive BIT,
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51000, 'Outlet was not found for this client.', 1;

        SET @NextInvoiceNumber = CASE WHEN @NextInvoiceNumber < 1 THEN 1 ELSE @NextInvoiceNumber END;
        SET @NextKotNumber = CASE WHEN @NextKotNumber < 1 THEN 1 ELSE @NextKotNumber END;
        SET @InvoicePadding = CASE WHEN @InvoicePadding < 1 THEN 1 WHEN @InvoicePadding > 18 THEN 18 ELSE @InvoicePadding END;
        SET @KotPadding = CASE WHEN @KotPadding < 1 THEN 1 WHEN @KotPadding > 18 THEN 18 ELSE @KotPadding END;

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            THROW 51001, 'Invoice series already exists for this outlet.', 1;

        IF @Id > 0 AND @ClientTenantId IS NOT NULL AND EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE Id = @Id AND NOT (ClientTenantId = @ClientTenantId))
            THROW 51005, 'Invoice series was not found for this client.', 1;

        IF @Id > 0 AND EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE Id = @Id)
        BEGIN
            UPDATE dbo.InvoiceSeriesSettings
            SET ClientTenantId = (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId),
                OutletId = @OutletId,
                InvoicePrefix = @InvoicePrefix,
                NextInvoiceNumber = @NextInvoiceNumber,
                InvoicePadding = @InvoicePadding,
                KotPrefix = @KotPrefix,
                NextKotNumber = @NextKotNumber,
                KotPadding = @KotPadding,
                ResetFrequency = @ResetFrequency,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
        END
        ELSE
        BEGIN
            INSERT INTO dbo.InvoiceSeriesSettings
                (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
            VALUES
                (COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)), @OutletId, @InvoicePrefix, @NextInvoiceNumber, @InvoicePadding, @KotPrefix, @NextKotNumber, @KotPadding, @ResetFrequency, @IsActive);

            SET @Id = CONVERT(INT, SCOPE_IDENTITY());
        END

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
        WHERE s.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;";

        /// <summary>
        /// Runs four batches in order: the schema batch, then the list, upsert and next-number
        /// procedures. Each procedure is its own Sql call because CREATE OR ALTER PROCEDURE must be
        /// the first statement of its batch.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Before each counter is altered, any default constraint bound to that column is
            // looked up and dropped, because SQL Server refuses ALTER COLUMN while a default
            // depends on the column. A default of 1 is then re-added under a fixed name.
            // Duplicates are removed before UX_InvoiceSeriesSettings_OutletId is built, or the
            // unique index would fail. Per outlet, the kept row is the active one first, then the
            // latest UpdatedAt, then the highest Id; for example, two active rows with equal
            // UpdatedAt and Ids 4 and 8 keep 8. For invoices, an existing unique IX index is
            // renamed to UX rather than rebuilt, and a non-unique one is dropped. Creating
            // UX_Invoices_InvoiceNumber fails if duplicate invoice numbers already exist.
            migrationBuilder.Sql(@"DECLARE @DefaultConstraintName sysname;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextInvoiceNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextInvoiceNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextInvoiceNumber BIGINT NOT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND name = 'DF_InvoiceSeriesSettings_NextInvoiceNumber')
        ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextInvoiceNumber DEFAULT(1) FOR NextInvoiceNumber;
END

SET @DefaultConstraintName = NULL;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextKotNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextKotNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextKotNumber BIGINT NOT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND name = 'DF_InvoiceSeriesSettings_NextKotNumber')
        ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextKotNumber DEFAULT(1) FOR NextKotNumber;
END

;WITH DuplicateSeries AS
(
    SELECT
        Id,
        ROW_NUMBER() OVER (
            PARTITION BY OutletId
            ORDER BY IsActive DESC, UpdatedAt DESC, Id DESC
        ) AS DuplicateRank
    FROM dbo.InvoiceSeriesSettings
)
DELETE FROM DuplicateSeries
WHERE DuplicateRank > 1;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    DROP INDEX IX_InvoiceSeriesSettings_OutletId ON dbo.InvoiceSeriesSettings;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE UNIQUE INDEX UX_InvoiceSeriesSettings_OutletId
        ON dbo.InvoiceSeriesSettings(OutletId);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE INDEX IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive
        ON dbo.InvoiceSeriesSettings(ClientTenantId, OutletId, IsActive)
        INCLUDE (InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency);

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices') AND is_unique = 0)
    DROP INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices') AND is_unique = 1)
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    EXEC sp_rename N'dbo.Invoices.IX_Invoices_InvoiceNumber', N'UX_Invoices_InvoiceNumber', N'INDEX';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE UNIQUE INDEX UX_Invoices_InvoiceNumber
        ON dbo.Invoices(InvoiceNumber);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ParkedBills_OutletId_Token' AND object_id = OBJECT_ID(N'dbo.ParkedBills'))
    CREATE INDEX IX_ParkedBills_OutletId_Token
        ON dbo.ParkedBills(OutletId, Token);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TableOrders_Token' AND object_id = OBJECT_ID(N'dbo.TableOrders'))
    CREATE INDEX IX_TableOrders_Token
        ON dbo.TableOrders(Token);", suppressTransaction: false);

            // Lists series settings and first seeds a default row for every active outlet that has
            // none: INV with padding 6, KOT with padding 4, both counters at 1, reset Never,
            // active. Inactive outlets get no seeded row. A NULL tenant seeds and lists across all
            // tenants. UPDLOCK and HOLDLOCK on the existence check keep two concurrent callers
            // from both seeding the same outlet. Preview example: prefix INV, next number 42,
            // padding 6 gives INV-000042. A number already as long as the padding is shown
            // unpadded.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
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
END;", suppressTransaction: false);

            // Counters below 1 are raised to 1, and paddings are clamped to the range 1 to 18, so
            // a padding of 0 becomes 1 and 25 becomes 18. The duplicate check maps an Id of 0 to
            // -1, so any existing row for the outlet blocks a new insert with error 51001. With Id
            // 5, only rows other than 5 count. A positive Id with no matching row falls through to
            // an insert. An update takes ClientTenantId from the outlet. An insert uses the
            // supplied tenant, falling back to the outlet's tenant when none is given.
            migrationBuilder.Sql(UpsertInvoiceSeriesSettingsSql, suppressTransaction: false);

            // Hands out one series number per call. The value returned is the counter before its
            // increment, so the first call on a fresh series returns the number 1 formatted with
            // the prefix and padding. Any @SeriesType other than KOT in any letter case, including
            // NULL, draws from the invoice counter. A missing series row is created with only the
            // tenant and outlet, leaving the other columns to their table defaults. If the row is
            // not active, the read leaves @NextNumber NULL, which throws 51003 for KOT or 51004
            // for invoices. UPDLOCK, HOLDLOCK and ROWLOCK hold the row until commit, so concurrent
            // callers for one outlet each receive a different number. The index hints require
            // UX_InvoiceSeriesSettings_OutletId from the first batch. The result is selected only
            // after COMMIT succeeds.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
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
        ELSE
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
END;", suppressTransaction: false);
        }

        /// <summary>
        /// Reverses the schema batch of Up in a single Sql call, undoing indexes first and counters
        /// last.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the token indexes and the composite series index. It returns the invoice
            // number index to the IX name by renaming the unique UX index, or by creating a unique
            // IX index when neither name exists. It then swaps the unique outlet index for a
            // non-unique one. Each counter loses its current default, is narrowed to INT NOT NULL,
            // and gets a default of 1 again. Narrowing fails if any stored counter exceeds the INT
            // maximum of 2147483647.
            migrationBuilder.Sql(@"DECLARE @DefaultConstraintName sysname;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TableOrders_Token' AND object_id = OBJECT_ID(N'dbo.TableOrders'))
    DROP INDEX IX_TableOrders_Token ON dbo.TableOrders;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ParkedBills_OutletId_Token' AND object_id = OBJECT_ID(N'dbo.ParkedBills'))
    DROP INDEX IX_ParkedBills_OutletId_Token ON dbo.ParkedBills;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    EXEC sp_rename N'dbo.Invoices.UX_Invoices_InvoiceNumber', N'IX_Invoices_InvoiceNumber', N'INDEX';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE UNIQUE INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices(InvoiceNumber);

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    DROP INDEX IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive ON dbo.InvoiceSeriesSettings;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    DROP INDEX UX_InvoiceSeriesSettings_OutletId ON dbo.InvoiceSeriesSettings;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE INDEX IX_InvoiceSeriesSettings_OutletId ON dbo.InvoiceSeriesSettings(OutletId);

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextInvoiceNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextInvoiceNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextInvoiceNumber INT NOT NULL;
    ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextInvoiceNumber DEFAULT(1) FOR NextInvoiceNumber;
END

SET @DefaultConstraintName = NULL;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextKotNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextKotNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextKotNumber INT NOT NULL;
    ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextKotNumber DEFAULT(1) FOR NextKotNumber;
END", suppressTransaction: false);
        }
    }
}
