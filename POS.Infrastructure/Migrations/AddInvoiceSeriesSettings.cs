/*
 * Creates per-outlet numbering settings for invoices and KOT tickets, plus three procedures that
 * read, save and consume them. The table holds one row per outlet, enforced by a unique index. The
 * read procedure fills in missing rows with defaults, and the upsert saves edited settings. The
 * next-number procedure hands out a formatted number and advances the counter in one transaction.
 * All three take an optional tenant id: NULL applies no tenant filter, otherwise the outlet must
 * belong to that tenant.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Binds the migration to PosDbContext and gives the id that EF Core uses to order and record it.
/// </summary>
[DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260503143000_AddInvoiceSeriesSettings")]
public class AddInvoiceSeriesSettings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column defaults are what a row gets when it is inserted with only tenant and outlet:
        // prefix INV, start 1, padding 6; KOT, start 1, padding 4; reset 'Never'; active. The
        // next-number procedure relies on this. ClientTenantId is copied from the outlet and has
        // no foreign key of its own. The unique index on OutletId makes a second row for the same
        // outlet fail.
        migrationBuilder.Sql("""
IF OBJECT_ID(N'dbo.InvoiceSeriesSettings', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.InvoiceSeriesSettings
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_InvoiceSeriesSettings PRIMARY KEY,
        ClientTenantId INT NULL,
        OutletId INT NOT NULL,
        InvoicePrefix NVARCHAR(12) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_InvoicePrefix DEFAULT('INV'),
        NextInvoiceNumber INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_NextInvoiceNumber DEFAULT(1),
        InvoicePadding INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_InvoicePadding DEFAULT(6),
        KotPrefix NVARCHAR(12) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_KotPrefix DEFAULT('KOT'),
        NextKotNumber INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_NextKotNumber DEFAULT(1),
        KotPadding INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_KotPadding DEFAULT(4),
        ResetFrequency NVARCHAR(20) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_ResetFrequency DEFAULT('Never'),
        IsActive BIT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_IsActive DEFAULT(1),
        CreatedAt DATETIME2 NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_CreatedAt DEFAULT(SYSUTCDATETIME()),
        UpdatedAt DATETIME2 NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_UpdatedAt DEFAULT(SYSUTCDATETIME()),
        CONSTRAINT FK_InvoiceSeriesSettings_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_InvoiceSeriesSettings_Outlet' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE UNIQUE INDEX UX_InvoiceSeriesSettings_Outlet ON dbo.InvoiceSeriesSettings(OutletId);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_ClientTenantId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE INDEX IX_InvoiceSeriesSettings_ClientTenantId ON dbo.InvoiceSeriesSettings(ClientTenantId);
""");

        // Before reading, inserts a row with the default values for every in-scope outlet that has
        // none, so every in-scope outlet appears in the result. The preview columns show the next
        // number left-padded with zeros to the padding width. For example, prefix INV, padding 6
        // and NextInvoiceNumber 42 give 'INV-000042'. Rows are ordered by outlet name.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1
        FROM dbo.Outlets o
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId = o.Id);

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
            CONCAT(s.InvoicePrefix, '-', RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)) AS InvoicePreview,
            CONCAT(s.KotPrefix, '-', RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        ORDER BY o.Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END;
""");

        // Validates, then updates or inserts inside one transaction, and returns the saved row
        // with the same preview columns. The outlet must exist and, when a tenant is given, belong
        // to it (51000). The duplicate check compares Id against ISNULL(NULLIF(@Id, 0), -1). With
        // @Id 0, any existing row for the outlet raises 51001; on update, the edited row is
        // excluded. A positive @Id that is not found for the tenant falls through to the insert.
        // With no tenant passed, ClientTenantId comes from the outlet. A THROW inside TRY lands in
        // CATCH, which rolls back and rethrows.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id INT = 0,
    @OutletId INT,
    @InvoicePrefix NVARCHAR(12),
    @NextInvoiceNumber INT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(12),
    @NextKotNumber INT,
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

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            THROW 51001, 'This outlet already has an invoice series.', 1;

        IF @Id > 0 AND EXISTS (
            SELECT 1
            FROM dbo.InvoiceSeriesSettings s
            INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
            WHERE s.Id = @Id
              AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        )
        BEGIN
            UPDATE dbo.InvoiceSeriesSettings
            SET OutletId = @OutletId,
                ClientTenantId = COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)),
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

        COMMIT TRANSACTION;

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
            CONCAT(s.InvoicePrefix, '-', RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)) AS InvoicePreview,
            CONCAT(s.KotPrefix, '-', RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE s.Id = @Id;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
""");

        // Returns the next number before incrementing it. A missing settings row is created from
        // the table defaults. The UPDLOCK, HOLDLOCK check keeps a range lock, so two first calls
        // cannot both insert. The counter is read under UPDLOCK and incremented in the same
        // transaction, so concurrent callers block and each gets a distinct value. 'KOT' in any
        // letter case picks the KOT series; any other value picks invoices. For example, KOT with
        // padding 4 and counter 7 returns 'KOT-0007' and stores 8. An inactive row leaves
        // @NextNumber NULL and raises 51003 or 51004.
        migrationBuilder.Sql("""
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

        IF NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId)
        BEGIN
            INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId)
            SELECT ClientTenantId, Id
            FROM dbo.Outlets
            WHERE Id = @OutletId;
        END

        DECLARE
            @Prefix NVARCHAR(12),
            @NextNumber INT,
            @Padding INT,
            @GeneratedNumber NVARCHAR(40);

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT
                @Prefix = KotPrefix,
                @NextNumber = NextKotNumber,
                @Padding = KotPadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, ROWLOCK)
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = NextKotNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId;
        END
        ELSE
        BEGIN
            SELECT
                @Prefix = InvoicePrefix,
                @NextNumber = NextInvoiceNumber,
                @Padding = InvoicePadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, ROWLOCK)
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextInvoiceNumber = NextInvoiceNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId;
        END

        SET @GeneratedNumber = CONCAT(@Prefix, '-', REPLICATE('0', @Padding - LEN(CONVERT(NVARCHAR(20), @NextNumber))), CONVERT(NVARCHAR(20), @NextNumber));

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
    /// Procedures are dropped before the table, and each statement is guarded with IF EXISTS, so
    /// Down still succeeds when some objects are already gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetNextSeriesNumber;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.InvoiceSeriesSettings;");
    }
}
