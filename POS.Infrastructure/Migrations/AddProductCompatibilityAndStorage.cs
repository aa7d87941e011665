/*
 * Adds a table of product compatibility groups, scoped by tenant, and gives each product an
 * optional link to one group plus a storage location text. Up creates the table, adds the two
 * product columns, builds the indexes and adds the foreign key last. Down reverses this: it
 * removes the key and its index before the column they use, and drops the table at the end.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The attributes bind this migration to PosDbContext and give it the id that orders it among that
/// context's migrations.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260806132000_AddProductCompatibilityAndStorage")]
public sealed class AddProductCompatibilityAndStorage : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Id is an identity column starting at 1 and stepping by 1. ClientTenantId is nullable, so
        // a group may belong to no tenant.
        migrationBuilder.CreateTable(
            name: "ProductCompatibilityGroups",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                ClientTenantId = table.Column<int>(type: "int", nullable: true),
                Code = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                Name = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                Description = table.Column<string>(type: "nvarchar(max)", maxLength: 8000, nullable: false),
                IsActive = table.Column<bool>(type: "bit", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_ProductCompatibilityGroups", x => x.Id));

        // Nullable so that existing products start with no group, and so that the SetNull delete
        // rule below has a null to write.
        migrationBuilder.AddColumn<int>(
            name: "CompatibilityGroupId",
            table: "Products",
            type: "int",
            nullable: true);

        // NOT NULL with a default of an empty string, so rows already in Products receive "" and
        // the column can be added to a populated table.
        migrationBuilder.AddColumn<string>(
            name: "StorageLocation",
            table: "Products",
            type: "nvarchar(80)",
            maxLength: 80,
            nullable: false,
            defaultValue: "");

        migrationBuilder.CreateIndex(
            name: "IX_ProductCompatibilityGroups_ClientTenantId",
            table: "ProductCompatibilityGroups",
            column: "ClientTenantId");

        // Makes Code unique within a tenant. For example, tenant 5 can hold code A once while
        // tenant 6 holds its own A. Rows with a null ClientTenantId fall outside the filter, so
        // their codes are not checked against each other.
        migrationBuilder.CreateIndex(
            name: "IX_ProductCompatibilityGroups_ClientTenantId_Code",
            table: "ProductCompatibilityGroups",
            columns: new[] { "ClientTenantId", "Code" },
            unique: true,
            filter: "[ClientTenantId] IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Products_CompatibilityGroupId",
            table: "Products",
            column: "CompatibilityGroupId");

        // Deleting a group sets CompatibilityGroupId to null on its products instead of deleting
        // those products or blocking the delete.
        migrationBuilder.AddForeignKey(
            name: "FK_Products_ProductCompatibilityGroups_CompatibilityGroupId",
            table: "Products",
            column: "CompatibilityGroupId",
            principalTable: "ProductCompatibilityGroups",
            principalColumn: "Id",
            onDelete: ReferentialAction.SetNull);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The key goes first because both the column it uses and the table it points to are
        // removed below.
        migrationBuilder.DropForeignKey(
            name: "FK_Products_ProductCompatibilityGroups_CompatibilityGroupId",
            table: "Products");

        // The index is dropped before its column so the column drop is not blocked by it.
        migrationBuilder.DropIndex(
            name: "IX_Products_CompatibilityGroupId",
            table: "Products");

        migrationBuilder.DropColumn(name: "CompatibilityGroupId", table: "Products");
        migrationBuilder.DropColumn(name: "StorageLocation", table: "Products");
        migrationBuilder.DropTable(name: "ProductCompatibilityGroups");
    }
}
