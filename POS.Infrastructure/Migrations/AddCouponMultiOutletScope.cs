/*
 * Gives discount coupons a comma-separated list of outlet ids and seeds it from the single
 * OutletId column, which stays in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621194500_AddCouponMultiOutletScope")]
public class AddCouponMultiOutletScope : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The empty default lets the NOT NULL column be added to a table that already has rows.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.DiscountCoupons', 'OutletIdsCsv') IS NULL
            BEGIN
                ALTER TABLE dbo.DiscountCoupons ADD OutletIdsCsv nvarchar(400) NOT NULL CONSTRAINT DF_DiscountCoupons_OutletIdsCsv DEFAULT N'';
            END;
            """);

        // This is a separate Sql operation, so it runs after the column exists. A coupon with
        // OutletId 7 gets "7". Only blank lists are filled, so a list that has already been set
        // survives a rerun.
        migrationBuilder.Sql("""
            UPDATE dbo.DiscountCoupons
            SET OutletIdsCsv = CONVERT(nvarchar(20), OutletId)
            WHERE OutletId IS NOT NULL
              AND (OutletIdsCsv IS NULL OR LTRIM(RTRIM(OutletIdsCsv)) = N'');
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint is dropped first because it is bound to the column; OutletId still holds
        // the single outlet.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.DiscountCoupons', 'OutletIdsCsv') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.DiscountCoupons DROP CONSTRAINT IF EXISTS DF_DiscountCoupons_OutletIdsCsv;
                ALTER TABLE dbo.DiscountCoupons DROP COLUMN OutletIdsCsv;
            END;
            """);
    }
}
