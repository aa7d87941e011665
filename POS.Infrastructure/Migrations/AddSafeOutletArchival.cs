/*
 * Adds soft-delete columns and an index to Outlets, so an outlet can be marked deleted rather than
 * removed.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801193000_AddSafeOutletArchival")]
public sealed class AddSafeOutletArchival : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing outlets get IsDeleted false, so none starts out deleted. DeletedAt and
        // DeletedByUserId stay NULL until an outlet is marked.
        migrationBuilder.AddColumn<bool>("IsDeleted", "Outlets", "bit", nullable: false, defaultValue: false);
        migrationBuilder.AddColumn<DateTime>("DeletedAt", "Outlets", "datetime2", nullable: true);
        migrationBuilder.AddColumn<int>("DeletedByUserId", "Outlets", "int", nullable: true);
        migrationBuilder.CreateIndex("IX_Outlets_IsDeleted_IsActive", "Outlets", new[] { "IsDeleted", "IsActive" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first because SQL Server will not drop IsDeleted while an index
        // still uses it.
        migrationBuilder.DropIndex("IX_Outlets_IsDeleted_IsActive", "Outlets");
        migrationBuilder.DropColumn("IsDeleted", "Outlets");
        migrationBuilder.DropColumn("DeletedAt", "Outlets");
        migrationBuilder.DropColumn("DeletedByUserId", "Outlets");
    }
}
