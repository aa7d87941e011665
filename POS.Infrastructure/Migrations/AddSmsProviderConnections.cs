/*
 * Creates a single-row SMS provider connection holding a protected API key, and a route table
 * mapping each provider and internal code to a provider template id and its variable names as
 * JSON.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))][Migration("20260908140000_AddSmsProviderConnections")]
public sealed class AddSmsProviderConnections : Migration
{
 /// <summary>
 /// CHECK(Id=1) together with the primary key limits the connection table to one row.
 /// </summary>
 protected override void Up(MigrationBuilder m)=>m.Sql("""
CREATE TABLE dbo.SmsProviderConnection(Id int NOT NULL PRIMARY KEY CHECK(Id=1),Provider nvarchar(40) NOT NULL,
 Enabled bit NOT NULL,ProtectedApiKey nvarchar(max) NOT NULL);
CREATE TABLE dbo.SmsProviderRoutes(Provider nvarchar(40) NOT NULL,Code nvarchar(80) NOT NULL,ProviderTemplateId nvarchar(80) NOT NULL,
 VariableNamesJson nvarchar(2000) NOT NULL,Enabled bit NOT NULL,PRIMARY KEY(Provider,Code));
""");
 protected override void Down(MigrationBuilder m)=>m.Sql("DROP TABLE dbo.SmsProviderRoutes,dbo.SmsProviderConnection;");
}
