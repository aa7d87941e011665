/*
 * Links each category to an outlet. It adds a nullable OutletId to Categories, fills it from
 * Outlets, then indexes it and adds a foreign key to Outlets. The fill runs before the key is
 * created and only writes existing outlet ids. Down drops the key and the index before the column
 * they depend on.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Data.PosDbContext))]
[Migration("20260702203000_ScopeCategoriesByOutlet")]
public class ScopeCategoriesByOutlet : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Categories', 'OutletId') IS NULL
                ALTER TABLE dbo.Categories ADD OutletId INT NULL;
            """);

        // For each category that has no outlet yet, CROSS APPLY picks one: an outlet of the same
        // tenant, or any outlet when the category has no tenant. Active outlets come first, then
        // the order is by Name and then by Id. So an active "Main" beats an inactive "Annex", and
        // two active outlets go to the alphabetically first. If no outlet matches, no row is
        // produced and OutletId stays NULL.
        migrationBuilder.Sql("""
            UPDATE c
            SET OutletId = chosen.Id
            FROM dbo.Categories c
            CROSS APPLY (
                SELECT TOP 1 o.Id
                FROM dbo.Outlets o
                WHERE (c.ClientTenantId IS NOT NULL AND o.ClientTenantId = c.ClientTenantId)
                   OR (c.ClientTenantId IS NULL)
                ORDER BY CASE WHEN o.IsActive = 1 THEN 0 ELSE 1 END, o.Name, o.Id
            ) chosen
            WHERE c.OutletId IS NULL;
            """);

        migrationBuilder.Sql("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Categories_OutletId' AND object_id = OBJECT_ID(N'dbo.Categories'))
                CREATE INDEX IX_Categories_OutletId ON dbo.Categories(OutletId);

            IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Categories_Outlets_OutletId')
                ALTER TABLE dbo.Categories ADD CONSTRAINT FK_Categories_Outlets_OutletId
                FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id);
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Categories_Outlets_OutletId')
                ALTER TABLE dbo.Categories DROP CONSTRAINT FK_Categories_Outlets_OutletId;

            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Categories_OutletId' AND object_id = OBJECT_ID(N'dbo.Categories'))
                DROP INDEX IX_Categories_OutletId ON dbo.Categories;

            IF COL_LENGTH('dbo.Categories', 'OutletId') IS NOT NULL
                ALTER TABLE dbo.Categories DROP COLUMN OutletId;
            """);
    }
}
