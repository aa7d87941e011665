/*
 * Adds a table of print retention settings that can be scoped to one outlet, to a client tenant as
 * a whole, or globally. It also adds a procedure that reads the settings that apply to a scope and
 * one that writes them. Reads prefer an outlet row, then the tenant default, or the global row
 * when no tenant is known. When nothing is stored, reads fall back to fixed values matching the
 * table defaults. The save procedure validates and clamps its input, inserts or updates the row
 * for the exact scope, then returns the result by calling the read procedure. Down removes both
 * procedures and the table.
 */
using POS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260706163500_AddPrintRetentionSettings")]
public class AddPrintRetentionSettings : Migration
{
    /// <summary>
    /// Runs as three batches because each CREATE OR ALTER PROCEDURE must start its own batch; the
    /// table script runs first.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The table and each index are created only when absent, so rerunning the script does not
        // fail on existing objects. The three filtered unique indexes allow at most one row per
        // tenant and outlet pair, one tenant-wide row per tenant, and one global row. The global
        // index is on OutletId, which is NULL in every row it covers, and a SQL Server unique
        // index accepts only one NULL, so a second global row is rejected.
        migrationBuilder.Sql("""
            IF OBJECT_ID('dbo.PrintRetentionSettings', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.PrintRetentionSettings
                (
                    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintRetentionSettings PRIMARY KEY,
                    ClientTenantId int NULL,
                    OutletId int NULL,
                    PrintedRetentionHours int NOT NULL CONSTRAINT DF_PrintRetentionSettings_PrintedRetentionHours DEFAULT 24,
                    FailedRetentionDays int NOT NULL CONSTRAINT DF_PrintRetentionSettings_FailedRetentionDays DEFAULT 7,
                    MaxRows int NOT NULL CONSTRAINT DF_PrintRetentionSettings_MaxRows DEFAULT 5000,
                    AutoCleanupEnabled bit NOT NULL CONSTRAINT DF_PrintRetentionSettings_AutoCleanupEnabled DEFAULT 1,
                    CreatedAt datetime2 NOT NULL CONSTRAINT DF_PrintRetentionSettings_CreatedAt DEFAULT SYSUTCDATETIME(),
                    UpdatedAt datetime2 NOT NULL CONSTRAINT DF_PrintRetentionSettings_UpdatedAt DEFAULT SYSUTCDATETIME(),
                    CONSTRAINT FK_PrintRetentionSettings_ClientTenants_ClientTenantId FOREIGN KEY (ClientTenantId) REFERENCES dbo.ClientTenants(Id),
                    CONSTRAINT FK_PrintRetentionSettings_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
                );
            END

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PrintRetentionSettings_ClientOutlet' AND object_id = OBJECT_ID(N'dbo.PrintRetentionSettings'))
                CREATE UNIQUE INDEX UX_PrintRetentionSettings_ClientOutlet
                    ON dbo.PrintRetentionSettings(ClientTenantId, OutletId)
                    WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PrintRetentionSettings_ClientDefault' AND object_id = OBJECT_ID(N'dbo.PrintRetentionSettings'))
                CREATE UNIQUE INDEX UX_PrintRetentionSettings_ClientDefault
                    ON dbo.PrintRetentionSettings(ClientTenantId)
                    WHERE ClientTenantId IS NOT NULL AND OutletId IS NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PrintRetentionSettings_GlobalDefault' AND object_id = OBJECT_ID(N'dbo.PrintRetentionSettings'))
                CREATE UNIQUE INDEX UX_PrintRetentionSettings_GlobalDefault
                    ON dbo.PrintRetentionSettings(OutletId)
                    WHERE ClientTenantId IS NULL AND OutletId IS NULL;
            """);

        // When only an outlet is given, its tenant is looked up from Outlets. Candidates are the
        // row for that outlet within the tenant, plus the tenant's default row, or the global row
        // when no tenant is known; ordering puts the outlet row first and then the highest Id. For
        // outlet 5 belonging to tenant 2, outlet 5's own row wins. Otherwise tenant 2's default is
        // returned, with OutletId reported as 5 through COALESCE. If the CTE yields no row,
        // @@ROWCOUNT is 0 and a fixed row with Id 0 and the table's default values is returned.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_PrintRetentionSettings_Get
                @ClientTenantId int = NULL,
                @OutletId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;

                DECLARE @EffectiveClientTenantId int = @ClientTenantId;
                IF @EffectiveClientTenantId IS NULL AND @OutletId IS NOT NULL
                BEGIN
                    SELECT @EffectiveClientTenantId = ClientTenantId
                    FROM dbo.Outlets
                    WHERE Id = @OutletId;
                END

                ;WITH Candidate AS
                (
                    SELECT TOP (1)
                        prs.Id,
                        prs.OutletId,
                        COALESCE(o.Name, N'') AS OutletName,
                        prs.PrintedRetentionHours,
                        prs.FailedRetentionDays,
                        prs.MaxRows,
                        prs.AutoCleanupEnabled,
                        prs.UpdatedAt,
                        CASE WHEN @OutletId IS NOT NULL AND prs.OutletId = @OutletId THEN 0 ELSE 1 END AS SortOrder
                    FROM dbo.PrintRetentionSettings prs
                    LEFT JOIN dbo.Outlets o ON o.Id = prs.OutletId
                    WHERE
                        (
                            @OutletId IS NOT NULL
                            AND prs.OutletId = @OutletId
                            AND (@EffectiveClientTenantId IS NULL OR prs.ClientTenantId = @EffectiveClientTenantId)
                        )
                        OR
                        (
                            prs.OutletId IS NULL
                            AND
                            (
                                (@EffectiveClientTenantId IS NULL AND prs.ClientTenantId IS NULL)
                                OR prs.ClientTenantId = @EffectiveClientTenantId
                            )
                        )
                    ORDER BY CASE WHEN @OutletId IS NOT NULL AND prs.OutletId = @OutletId THEN 0 ELSE 1 END, prs.Id DESC
                )
                SELECT
                    Id,
                    COALESCE(OutletId, @OutletId) AS OutletId,
                    OutletName,
                    PrintedRetentionHours,
                    FailedRetentionDays,
                    MaxRows,
                    AutoCleanupEnabled,
                    UpdatedAt
                FROM Candidate;

                IF @@ROWCOUNT = 0
                BEGIN
                    SELECT
                        0 AS Id,
                        @OutletId AS OutletId,
                        COALESCE((SELECT Name FROM dbo.Outlets WHERE Id = @OutletId), N'') AS OutletName,
                        24 AS PrintedRetentionHours,
                        7 AS FailedRetentionDays,
                        5000 AS MaxRows,
                        CAST(1 AS bit) AS AutoCleanupEnabled,
                        SYSUTCDATETIME() AS UpdatedAt;
                END
            END
            """);

        // Tenant resolution matches the read procedure, and an outlet that does not exist or
        // belongs to another tenant raises error 51000 before anything is written. Values are
        // clamped to 1 through the caps: 0 hours is stored as 1 here, whereas the purge procedure
        // would use 24. The lookup matches the exact scope, treating NULL outlet and NULL tenant
        // as equal. A second save for the same scope therefore updates the existing row instead of
        // inserting. The closing EXEC returns the settings that now apply to that scope.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_PrintRetentionSettings_Save
                @ClientTenantId int = NULL,
                @OutletId int = NULL,
                @PrintedRetentionHours int = 24,
                @FailedRetentionDays int = 7,
                @MaxRows int = 5000,
                @AutoCleanupEnabled bit = 1
            AS
            BEGIN
                SET NOCOUNT ON;

                DECLARE @EffectiveClientTenantId int = @ClientTenantId;
                IF @EffectiveClientTenantId IS NULL AND @OutletId IS NOT NULL
                BEGIN
                    SELECT @EffectiveClientTenantId = ClientTenantId
                    FROM dbo.Outlets
                    WHERE Id = @OutletId;
                END

                IF @OutletId IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@EffectiveClientTenantId IS NULL OR ClientTenantId = @EffectiveClientTenantId))
                BEGIN
                    THROW 51000, 'Outlet is not available for this print retention setting.', 1;
                END

                SET @PrintedRetentionHours = CASE WHEN @PrintedRetentionHours < 1 THEN 1 WHEN @PrintedRetentionHours > 720 THEN 720 ELSE @PrintedRetentionHours END;
                SET @FailedRetentionDays = CASE WHEN @FailedRetentionDays < 1 THEN 1 WHEN @FailedRetentionDays > 90 THEN 90 ELSE @FailedRetentionDays END;
                SET @MaxRows = CASE WHEN @MaxRows < 1 THEN 1 WHEN @MaxRows > 50000 THEN 50000 ELSE @MaxRows END;

                DECLARE @Id int;
                SELECT TOP (1) @Id = Id
                FROM dbo.PrintRetentionSettings
                WHERE
                    (
                        (@OutletId IS NULL AND OutletId IS NULL)
                        OR OutletId = @OutletId
                    )
                    AND
                    (
                        (@EffectiveClientTenantId IS NULL AND ClientTenantId IS NULL)
                        OR ClientTenantId = @EffectiveClientTenantId
                    );

                IF @Id IS NULL
                BEGIN
                    INSERT INTO dbo.PrintRetentionSettings
                        (ClientTenantId, OutletId, PrintedRetentionHours, FailedRetentionDays, MaxRows, AutoCleanupEnabled)
                    VALUES
                        (@EffectiveClientTenantId, @OutletId, @PrintedRetentionHours, @FailedRetentionDays, @MaxRows, @AutoCleanupEnabled);
                END
                ELSE
                BEGIN
                    UPDATE dbo.PrintRetentionSettings
                    SET PrintedRetentionHours = @PrintedRetentionHours,
                        FailedRetentionDays = @FailedRetentionDays,
                        MaxRows = @MaxRows,
                        AutoCleanupEnabled = @AutoCleanupEnabled,
                        UpdatedAt = SYSUTCDATETIME()
                    WHERE Id = @Id;
                END

                EXEC dbo.usp_PrintRetentionSettings_Get @EffectiveClientTenantId, @OutletId;
            END
            """);
    }

    /// <summary>
    /// Drops both procedures before the table they read and write; Save calls Get, so the two are
    /// removed together.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintRetentionSettings_Save;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintRetentionSettings_Get;");
        // Dropping the table also removes its indexes, defaults and foreign keys, along with every
        // stored setting.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.PrintRetentionSettings;");
    }
}
