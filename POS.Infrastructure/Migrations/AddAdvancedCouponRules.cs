/*
 * Extends the coupon schema in two guarded SQL batches. The first adds coupon code and name
 * columns to Invoices. It also adds customer, phone, category, product, first-order, single-use,
 * approval-threshold and active day and time columns to DiscountCoupons. The second batch adds
 * foreign keys and indexes for the three new id columns, and it runs after the first because those
 * constraints name the new columns. Each statement checks the catalog first, so Up can run again
 * on a database that already has some of these objects, and Down removes only the two Invoices
 * columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// The migration ID must sort after the one for AddDiscountCoupons, because EF Core applies
    /// migrations in ID order and this migration alters the table that one creates.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260620110000_AddAdvancedCouponRules")]
    public class AddAdvancedCouponRules : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH yields NULL when the column is absent, so each ADD runs at most once per
            // database. Every NOT NULL column comes with a named default that fills rows already
            // in the table: an existing coupon gets 0 for FirstOrderOnly and SingleUsePerCustomer
            // and empty strings for phone, active days and both active times, while the nullable
            // id and threshold columns stay NULL.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'CouponCode') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponCode nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'CouponName') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponName nvarchar(140) NULL;

IF COL_LENGTH('dbo.DiscountCoupons', 'CustomerId') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD CustomerId int NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'CustomerPhone') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD CustomerPhone nvarchar(20) NOT NULL CONSTRAINT DF_DiscountCoupons_CustomerPhone DEFAULT N'';
IF COL_LENGTH('dbo.DiscountCoupons', 'CategoryId') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD CategoryId int NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'ProductId') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ProductId int NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'FirstOrderOnly') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD FirstOrderOnly bit NOT NULL CONSTRAINT DF_DiscountCoupons_FirstOrderOnly DEFAULT 0;
IF COL_LENGTH('dbo.DiscountCoupons', 'SingleUsePerCustomer') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD SingleUsePerCustomer bit NOT NULL CONSTRAINT DF_DiscountCoupons_SingleUsePerCustomer DEFAULT 0;
IF COL_LENGTH('dbo.DiscountCoupons', 'ApprovalThresholdAmount') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ApprovalThresholdAmount decimal(18,2) NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'ApprovalThresholdPercent') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ApprovalThresholdPercent decimal(9,2) NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'ActiveDaysCsv') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ActiveDaysCsv nvarchar(60) NOT NULL CONSTRAINT DF_DiscountCoupons_ActiveDaysCsv DEFAULT N'';
IF COL_LENGTH('dbo.DiscountCoupons', 'ActiveStartTime') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ActiveStartTime nvarchar(5) NOT NULL CONSTRAINT DF_DiscountCoupons_ActiveStartTime DEFAULT N'';
IF COL_LENGTH('dbo.DiscountCoupons', 'ActiveEndTime') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ActiveEndTime nvarchar(5) NOT NULL CONSTRAINT DF_DiscountCoupons_ActiveEndTime DEFAULT N'';");

            // ON DELETE SET NULL means deleting a customer, category or product clears that
            // reference on its coupons instead of blocking the delete. Indexes are matched by name
            // and table object id together, since SQL Server index names are only unique per
            // table.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_DiscountCoupons_Customers_CustomerId')
    ALTER TABLE dbo.DiscountCoupons ADD CONSTRAINT FK_DiscountCoupons_Customers_CustomerId FOREIGN KEY (CustomerId) REFERENCES dbo.Customers(Id) ON DELETE SET NULL;
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_DiscountCoupons_Categories_CategoryId')
    ALTER TABLE dbo.DiscountCoupons ADD CONSTRAINT FK_DiscountCoupons_Categories_CategoryId FOREIGN KEY (CategoryId) REFERENCES dbo.Categories(Id) ON DELETE SET NULL;
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_DiscountCoupons_Products_ProductId')
    ALTER TABLE dbo.DiscountCoupons ADD CONSTRAINT FK_DiscountCoupons_Products_ProductId FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id) ON DELETE SET NULL;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_CustomerId' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_CustomerId ON dbo.DiscountCoupons(CustomerId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_CategoryId' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_CategoryId ON dbo.DiscountCoupons(CategoryId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ProductId' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_ProductId ON dbo.DiscountCoupons(ProductId);", suppressTransaction: false);
        }

        /// <summary>
        /// The two Invoices columns carry no defaults or constraints, so they can be dropped
        /// directly.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'CouponName') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN CouponName;
IF COL_LENGTH('dbo.Invoices', 'CouponCode') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN CouponCode;");
        }
    }
}
