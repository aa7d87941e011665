/*
 * Adds a nullable ReplicaBaselineJson column to outlet_sync.State; existing rows keep NULL.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911080000_AddFeatureReplicaBaseline")]
public sealed class AddFeatureReplicaBaseline : Migration
{
 protected override void Up(MigrationBuilder m)
{
 m.Sql("ALTER TABLE outlet_sync.State ADD ReplicaBaselineJson nvarchar(max) NULL;");
}
 /// <summary>
 /// Down throws NotSupportedException, so a revert past this migration fails instead of dropping
 /// the column.
 /// </summary>
 protected override void Down(MigrationBuilder m)
{
 throw new NotSupportedException("Retain replica checkpoints.");
}
}
