/*
 * Extends the subscription plan catalog with a quarterly price and display fields, then backfills
 * them from each plan's Code and prices. Each column is added only if COL_LENGTH finds it missing,
 * so a partly applied schema can be upgraded. Down finds the defaults through the catalog views,
 * drops them, and then drops the columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260729210000_DynamicSubscriptionPlanCatalog")]
public class DynamicSubscriptionPlanCatalog : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each NOT NULL column comes with a named default, which gives existing rows a value as
        // the column is added. QuarterlyPrice is nullable and has no default, so it stays NULL
        // until the next batch runs.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'QuarterlyPrice') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD QuarterlyPrice decimal(18,2) NULL;

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'IsPublished') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD IsPublished bit NOT NULL
        CONSTRAINT DF_SubscriptionPlans_IsPublished DEFAULT(1);

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'IsFeatured') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD IsFeatured bit NOT NULL
        CONSTRAINT DF_SubscriptionPlans_IsFeatured DEFAULT(0);

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'IsCustomQuote') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD IsCustomQuote bit NOT NULL
        CONSTRAINT DF_SubscriptionPlans_IsCustomQuote DEFAULT(0);

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'BadgeText') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD BadgeText nvarchar(40) NOT NULL
        CONSTRAINT DF_SubscriptionPlans_BadgeText DEFAULT(N'');

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'OfferText') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD OfferText nvarchar(160) NOT NULL
        CONSTRAINT DF_SubscriptionPlans_OfferText DEFAULT(N'');

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'CallToActionText') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD CallToActionText nvarchar(40) NOT NULL
        CONSTRAINT DF_SubscriptionPlans_CallToActionText DEFAULT(N'Select plan');

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'AccentTheme') IS NULL
    ALTER TABLE dbo.SubscriptionPlans ADD AccentTheme nvarchar(24) NOT NULL
        CONSTRAINT DF_SubscriptionPlans_AccentTheme DEFAULT(N'teal');
""");

        // This runs as a separate batch because SQL Server resolves column names when it compiles
        // a batch. A plan with MonthlyPrice 20 and no QuarterlyPrice gets 60. A quarterly price
        // that already exists is kept. A non-TRIAL plan with no monthly and no annual price
        // becomes a custom quote. AccentTheme and CallToActionText are overwritten on every row:
        // STARTER is slate, ENTERPRISE violet, the rest teal, and TRIAL reads 'Start trial'. Only
        // BUSINESS gets the badge and the featured flag; other rows keep their values.
        migrationBuilder.Sql("""
UPDATE dbo.SubscriptionPlans
SET QuarterlyPrice = CASE
        WHEN QuarterlyPrice IS NULL AND MonthlyPrice IS NOT NULL THEN MonthlyPrice * 3
        ELSE QuarterlyPrice
    END,
    IsCustomQuote = CASE
        WHEN Code <> N'TRIAL' AND MonthlyPrice IS NULL AND AnnualPrice IS NULL THEN 1
        ELSE IsCustomQuote
    END,
    AccentTheme = CASE Code
        WHEN N'STARTER' THEN N'slate'
        WHEN N'ENTERPRISE' THEN N'violet'
        ELSE N'teal'
    END,
    CallToActionText = CASE
        WHEN Code = N'TRIAL' THEN N'Start trial'
        ELSE N'Select plan'
    END,
    BadgeText = CASE
        WHEN Code = N'BUSINESS' THEN N'Most popular'
        ELSE BadgeText
    END,
    IsFeatured = CASE WHEN Code = N'BUSINESS' THEN 1 ELSE IsFeatured END;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Builds one DROP CONSTRAINT per default bound to the listed columns, found by column
        // rather than by constraint name; with no match, @sql stays empty. QuarterlyPrice is not
        // in the list because it has no default. The columns are dropped only after their defaults
        // are gone.
        migrationBuilder.Sql("""
DECLARE @sql nvarchar(max) = N'';
SELECT @sql += N'ALTER TABLE dbo.SubscriptionPlans DROP CONSTRAINT [' + dc.name + N'];'
FROM sys.default_constraints dc
JOIN sys.columns c ON c.default_object_id = dc.object_id
WHERE dc.parent_object_id = OBJECT_ID(N'dbo.SubscriptionPlans')
  AND c.name IN
  (
      N'IsPublished',N'IsFeatured',N'IsCustomQuote',N'BadgeText',
      N'OfferText',N'CallToActionText',N'AccentTheme'
  );
EXEC sys.sp_executesql @sql;

IF COL_LENGTH(N'dbo.SubscriptionPlans', N'AccentTheme') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN AccentTheme;
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'CallToActionText') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN CallToActionText;
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'OfferText') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN OfferText;
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'BadgeText') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN BadgeText;
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'IsCustomQuote') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN IsCustomQuote;
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'IsFeatured') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN IsFeatured;
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'IsPublished') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN IsPublished;
IF COL_LENGTH(N'dbo.SubscriptionPlans', N'QuarterlyPrice') IS NOT NULL
    ALTER TABLE dbo.SubscriptionPlans DROP COLUMN QuarterlyPrice;
""");
    }
}
