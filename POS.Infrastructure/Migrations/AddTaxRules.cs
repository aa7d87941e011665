/*
 * Adds tenant-scoped GST tax rules and procedures to list, save and delete them. Listing a tenant
 * that has no rules seeds two starter rules: a 5% food rule as the default and a 0% exempt rule.
 * The upsert keeps names unique per tenant regardless of letter case, and moves the default flag
 * to the rule it saves. Delete refuses the default rule. A NULL tenant id means no tenant filter
 * when reading or deleting, and the NULL tenant group in the upsert's checks.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260504102000_AddTaxRules")]
public class AddTaxRules : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rules carry a tenant id but no foreign key. The unique index on (ClientTenantId, Name)
        // also rejects a repeated name within one tenant at the table level.
        migrationBuilder.Sql("""
IF OBJECT_ID(N'dbo.TaxRules', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TaxRules
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_TaxRules PRIMARY KEY,
        ClientTenantId INT NULL,
        Name NVARCHAR(80) NOT NULL,
        GstType NVARCHAR(30) NOT NULL CONSTRAINT DF_TaxRules_GstType DEFAULT('CGST + SGST'),
        GstPercent DECIMAL(9,2) NOT NULL CONSTRAINT DF_TaxRules_GstPercent DEFAULT(0),
        CessPercent DECIMAL(9,2) NOT NULL CONSTRAINT DF_TaxRules_CessPercent DEFAULT(0),
        IsDefault BIT NOT NULL CONSTRAINT DF_TaxRules_IsDefault DEFAULT(0),
        IsActive BIT NOT NULL CONSTRAINT DF_TaxRules_IsActive DEFAULT(1),
        CreatedAt DATETIME2 NOT NULL CONSTRAINT DF_TaxRules_CreatedAt DEFAULT(SYSUTCDATETIME()),
        UpdatedAt DATETIME2 NOT NULL CONSTRAINT DF_TaxRules_UpdatedAt DEFAULT(SYSUTCDATETIME())
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TaxRules_ClientTenantId_IsActive' AND object_id = OBJECT_ID(N'dbo.TaxRules'))
    CREATE INDEX IX_TaxRules_ClientTenantId_IsActive ON dbo.TaxRules(ClientTenantId, IsActive);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_TaxRules_ClientTenantId_Name' AND object_id = OBJECT_ID(N'dbo.TaxRules'))
    CREATE UNIQUE INDEX UX_TaxRules_ClientTenantId_Name ON dbo.TaxRules(ClientTenantId, Name);
""");

        // Seeding runs only for a non-NULL tenant with no rules at all, so a tenant left with no
        // rules gets the starter pair again on the next call. ProductCount is always the constant
        // 0. The default rule sorts first, then active before inactive, then by percent and name.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetTaxRules
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        IF @ClientTenantId IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.TaxRules WHERE ClientTenantId = @ClientTenantId)
        BEGIN
            INSERT INTO dbo.TaxRules (ClientTenantId, Name, GstType, GstPercent, CessPercent, IsDefault, IsActive)
            VALUES
                (@ClientTenantId, N'GST 5% Food', N'CGST + SGST', 5, 0, 1, 1),
                (@ClientTenantId, N'GST 0% Exempt', N'Exempt', 0, 0, 0, 1);
        END

        SELECT
            Id,
            Name,
            GstType,
            GstPercent,
            CessPercent,
            IsDefault,
            IsActive,
            CAST(0 AS INT) AS ProductCount,
            UpdatedAt
        FROM dbo.TaxRules
        WHERE (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
        ORDER BY IsDefault DESC, IsActive DESC, GstPercent, Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END;
""");

        // The name is trimmed, must be non-blank (51020) and is stored trimmed. The duplicate
        // check maps NULL tenants to -1 so global rules are compared with each other, and compares
        // names case-insensitively. It excludes the edited row; with @Id 0 nothing is excluded.
        // With @IsDefault 1, every rule in the same tenant group is cleared first, so the saved
        // row becomes that group's only default. A positive @Id not found for the tenant falls
        // through to an insert.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertTaxRule
    @Id INT = 0,
    @Name NVARCHAR(80),
    @GstType NVARCHAR(30),
    @GstPercent DECIMAL(9,2),
    @CessPercent DECIMAL(9,2),
    @IsDefault BIT,
    @IsActive BIT,
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NULLIF(LTRIM(RTRIM(@Name)), N'') IS NULL
            THROW 51020, 'Tax rule name is required.', 1;

        IF EXISTS (
            SELECT 1
            FROM dbo.TaxRules
            WHERE ISNULL(ClientTenantId, -1) = ISNULL(@ClientTenantId, -1)
              AND UPPER(Name) = UPPER(LTRIM(RTRIM(@Name)))
              AND Id <> ISNULL(NULLIF(@Id, 0), -1)
        )
            THROW 51021, 'A tax rule with this name already exists.', 1;

        IF @IsDefault = 1
        BEGIN
            UPDATE dbo.TaxRules
            SET IsDefault = 0,
                UpdatedAt = SYSUTCDATETIME()
            WHERE ISNULL(ClientTenantId, -1) = ISNULL(@ClientTenantId, -1);
        END

        IF @Id > 0 AND EXISTS (SELECT 1 FROM dbo.TaxRules WHERE Id = @Id AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
        BEGIN
            UPDATE dbo.TaxRules
            SET Name = LTRIM(RTRIM(@Name)),
                GstType = @GstType,
                GstPercent = @GstPercent,
                CessPercent = @CessPercent,
                IsDefault = @IsDefault,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
        END
        ELSE
        BEGIN
            INSERT INTO dbo.TaxRules (ClientTenantId, Name, GstType, GstPercent, CessPercent, IsDefault, IsActive)
            VALUES (@ClientTenantId, LTRIM(RTRIM(@Name)), @GstType, @GstPercent, @CessPercent, @IsDefault, @IsActive);

            SET @Id = CONVERT(INT, SCOPE_IDENTITY());
        END

        COMMIT TRANSACTION;

        SELECT
            Id,
            Name,
            GstType,
            GstPercent,
            CessPercent,
            IsDefault,
            IsActive,
            CAST(0 AS INT) AS ProductCount,
            UpdatedAt
        FROM dbo.TaxRules
        WHERE Id = @Id;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
""");

        // A default rule raises 51022 and nothing is deleted. An id that does not exist, or
        // belongs to another tenant, deletes no row and raises no error.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteTaxRule
    @Id INT,
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF EXISTS (SELECT 1 FROM dbo.TaxRules WHERE Id = @Id AND IsDefault = 1)
            THROW 51022, 'Default tax rule cannot be deleted. Make another rule default first.', 1;

        DELETE FROM dbo.TaxRules
        WHERE Id = @Id
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
""");
    }

    /// <summary>
    /// Drops the three procedures, then the table, each guarded with IF EXISTS.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_DeleteTaxRule;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertTaxRule;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetTaxRules;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.TaxRules;");
    }
}
