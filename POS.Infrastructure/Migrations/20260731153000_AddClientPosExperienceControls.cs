/*
 * Adds three NOT NULL columns to dbo.ClientTenants (a preferred POS experience text and food and
 * retail access flags), each only when COL_LENGTH shows it is absent, then backfills every row
 * from BusinessProfileCode. The named defaults fill existing rows as each column is added. The
 * backfill runs as a second Sql call so the new columns already exist when its UPDATE is compiled.
 * It has no WHERE, so every tenant is reset: RESTAURANT_CAFE or BAKERY becomes Food with only
 * CanUseFoodPos set, and any other code, including NULL, becomes Retail with only CanUseRetailPos
 * set. UpdatedAt is stamped on every row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations { [DbContext(typeof(PosDbContext))] [Migration("20260731153000_AddClientPosExperienceControls")] public class AddClientPosExperienceControls:Migration { protected override void Up(MigrationBuilder migrationBuilder){migrationBuilder.Sql(@"IF COL_LENGTH('dbo.ClientTenants','PreferredPosExperience') IS NULL
    ALTER TABLE dbo.ClientTenants ADD PreferredPosExperience nvarchar(20) NOT NULL
        CONSTRAINT DF_ClientTenants_PreferredPosExperience DEFAULT N'Retail';
IF COL_LENGTH('dbo.ClientTenants','CanUseFoodPos') IS NULL
    ALTER TABLE dbo.ClientTenants ADD CanUseFoodPos bit NOT NULL
        CONSTRAINT DF_ClientTenants_CanUseFoodPos DEFAULT 0;
IF COL_LENGTH('dbo.ClientTenants','CanUseRetailPos') IS NULL
    ALTER TABLE dbo.ClientTenants ADD CanUseRetailPos bit NOT NULL
        CONSTRAINT DF_ClientTenants_CanUseRetailPos DEFAULT 1;");migrationBuilder.Sql(@"UPDATE dbo.ClientTenants
SET PreferredPosExperience =
      CASE WHEN BusinessProfileCode IN(N'RESTAURANT_CAFE',N'BAKERY') THEN N'Food' ELSE N'Retail' END,
    CanUseFoodPos =
      CASE WHEN BusinessProfileCode IN(N'RESTAURANT_CAFE',N'BAKERY') THEN 1 ELSE 0 END,
    CanUseRetailPos =
      CASE WHEN BusinessProfileCode IN(N'RESTAURANT_CAFE',N'BAKERY') THEN 0 ELSE 1 END,
    UpdatedAt=SYSUTCDATETIME();");}
 /// <summary>
 /// Each default constraint is dropped before its column because SQL Server refuses to drop a
 /// column that is still bound to a default. The OBJECT_ID type 'D' and COL_LENGTH guards let Down
 /// complete when some of these objects are already gone.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder){migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.DF_ClientTenants_CanUseRetailPos','D') IS NOT NULL ALTER TABLE dbo.ClientTenants DROP CONSTRAINT DF_ClientTenants_CanUseRetailPos;
IF COL_LENGTH('dbo.ClientTenants','CanUseRetailPos') IS NOT NULL ALTER TABLE dbo.ClientTenants DROP COLUMN CanUseRetailPos;
IF OBJECT_ID(N'dbo.DF_ClientTenants_CanUseFoodPos','D') IS NOT NULL ALTER TABLE dbo.ClientTenants DROP CONSTRAINT DF_ClientTenants_CanUseFoodPos;
IF COL_LENGTH('dbo.ClientTenants','CanUseFoodPos') IS NOT NULL ALTER TABLE dbo.ClientTenants DROP COLUMN CanUseFoodPos;
IF OBJECT_ID(N'dbo.DF_ClientTenants_PreferredPosExperience','D') IS NOT NULL ALTER TABLE dbo.ClientTenants DROP CONSTRAINT DF_ClientTenants_PreferredPosExperience;
IF COL_LENGTH('dbo.ClientTenants','PreferredPosExperience') IS NOT NULL ALTER TABLE dbo.ClientTenants DROP COLUMN PreferredPosExperience;");}}}
