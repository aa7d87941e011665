/*
 * Adds nullable RecoveryMachineName (up to 256 characters) and RecoveryAcceptanceJson columns to
 * outlet_sync.State in one ALTER. Down throws, so a rollback never drops the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911090000_AddRecoveryMachineBinding")]
public sealed class AddRecoveryMachineBinding : Migration
{
 protected override void Up(MigrationBuilder m)
{
 m.Sql("ALTER TABLE outlet_sync.State ADD RecoveryMachineName nvarchar(256) NULL, RecoveryAcceptanceJson nvarchar(max) NULL;");
}
 protected override void Down(MigrationBuilder m)
{
 throw new NotSupportedException("Retain recovery acceptance evidence.");
}
}
