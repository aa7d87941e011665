/*
 * Creates the DiscountCoupons table, if it is missing, with a code, name, discount type and value,
 * an optional cap, a minimum subtotal, a redemption limit and count, and a validity window. A
 * second guarded batch then adds three indexes, and Down drops the table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260619193000_AddDiscountCoupons")]
    public class AddDiscountCoupons : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // New rows default to DiscountType 'Amount', RedeemedCount 0 and IsActive 1, and both
            // timestamps default to the current UTC time; Value and StartsAt must be supplied.
            // OutletId is optional, and deleting an outlet sets it to NULL on that outlet's
            // coupons instead of failing.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.DiscountCoupons', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DiscountCoupons
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_DiscountCoupons PRIMARY KEY,
        ClientTenantId int NULL,
        OutletId int NULL,
        Code nvarchar(40) NOT NULL,
        Name nvarchar(140) NOT NULL,
        DiscountType nvarchar(20) NOT NULL CONSTRAINT DF_DiscountCoupons_DiscountType DEFAULT N'Amount',
        Value decimal(18,2) NOT NULL,
        MaximumDiscount decimal(18,2) NULL,
        MinimumSubtotal decimal(18,2) NOT NULL CONSTRAINT DF_DiscountCoupons_MinimumSubtotal DEFAULT 0,
        MaxRedemptions int NULL,
        RedeemedCount int NOT NULL CONSTRAINT DF_DiscountCoupons_RedeemedCount DEFAULT 0,
        StartsAt datetime2 NOT NULL,
        ExpiresAt datetime2 NULL,
        IsActive bit NOT NULL CONSTRAINT DF_DiscountCoupons_IsActive DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_DiscountCoupons_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_DiscountCoupons_UpdatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_DiscountCoupons_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id) ON DELETE SET NULL
    );
END;");

            // The unique index makes Code unique within a ClientTenantId. SQL Server treats NULLs
            // as equal in a unique index, so among rows with no tenant each code can also appear
            // only once.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ClientTenantId_Code' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE UNIQUE INDEX IX_DiscountCoupons_ClientTenantId_Code ON dbo.DiscountCoupons(ClientTenantId, Code);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ClientTenantId_OutletId_IsActive' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_ClientTenantId_OutletId_IsActive ON dbo.DiscountCoupons(ClientTenantId, OutletId, IsActive);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ExpiresAt' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_ExpiresAt ON dbo.DiscountCoupons(ExpiresAt);");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes the columns, foreign keys and indexes that
            // AddAdvancedCouponRules adds to it, which that migration's own Down does not remove.
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.DiscountCoupons;");
        }
    }
}
