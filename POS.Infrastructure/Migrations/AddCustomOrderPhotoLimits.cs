/*
 * Adds two int columns to dbo.CustomOrderBookingChannels: MaxPhotos, defaulting to 4, and
 * MaxOriginalPhotoMb, defaulting to 3. Each ADD is guarded by COL_LENGTH, so a column that already
 * exists is skipped. The named default constraints give existing rows a value under NOT NULL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext)), Migration("20260914160000_AddCustomOrderPhotoLimits")]
    public sealed class AddCustomOrderPhotoLimits : Migration { protected override void Up(MigrationBuilder migrationBuilder) { migrationBuilder.Sql("IF COL_LENGTH('dbo.CustomOrderBookingChannels','MaxPhotos') IS NULL\r\nALTER TABLE dbo.CustomOrderBookingChannels ADD MaxPhotos int NOT NULL CONSTRAINT DF_CustomOrder_MaxPhotos DEFAULT 4;\r\nIF COL_LENGTH('dbo.CustomOrderBookingChannels','MaxOriginalPhotoMb') IS NULL\r\nALTER TABLE dbo.CustomOrderBookingChannels ADD MaxOriginalPhotoMb int NOT NULL CONSTRAINT DF_CustomOrder_MaxOriginalPhotoMb DEFAULT 3;"); }
        /// <summary>
        /// The named defaults are dropped before the columns, because SQL Server refuses to drop a
        /// column still bound to a default constraint. Unlike Up, these statements have no
        /// existence guards.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder){ migrationBuilder.Sql("ALTER TABLE dbo.CustomOrderBookingChannels DROP CONSTRAINT DF_CustomOrder_MaxPhotos;\r\nALTER TABLE dbo.CustomOrderBookingChannels DROP CONSTRAINT DF_CustomOrder_MaxOriginalPhotoMb;\r\nALTER TABLE dbo.CustomOrderBookingChannels DROP COLUMN MaxPhotos,MaxOriginalPhotoMb;"); }
    }
}
