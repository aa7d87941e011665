/*
 * Replaces the yes/no single-use flag with a per-customer redemption count. The new column is
 * nullable, so coupons with no limit stay NULL. Coupons already marked single-use get a limit of
 * 1.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621201500_AddCouponPerCustomerLimit")]
public class AddCouponPerCustomerLimit : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.DiscountCoupons', 'MaxRedemptionsPerCustomer') IS NULL
            BEGIN
                ALTER TABLE dbo.DiscountCoupons ADD MaxRedemptionsPerCustomer int NULL;
            END;
            """);

        // The IS NULL check keeps a limit that is already set if this step runs again.
        migrationBuilder.Sql("""
            UPDATE dbo.DiscountCoupons
            SET MaxRedemptionsPerCustomer = 1
            WHERE SingleUsePerCustomer = 1
              AND MaxRedemptionsPerCustomer IS NULL;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No default constraint was created, so the column drops directly. SingleUsePerCustomer is
        // kept, so the old rule still holds after rollback.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.DiscountCoupons', 'MaxRedemptionsPerCustomer') IS NOT NULL
                ALTER TABLE dbo.DiscountCoupons DROP COLUMN MaxRedemptionsPerCustomer;
            """);
    }
}
