/*
 * Adds an optional inline photo to both Categories and Products as three nullable columns (base64
 * text, a 64-character SHA-256 hex digest and a byte size), plus one check constraint per table
 * that ties the three together. Down refuses to run while any photo is stored, then removes each
 * constraint before its columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))][Migration("20261113100000_AddCataloguePhotos")]
public sealed class AddCataloguePhotos:Migration{
protected override void Up(MigrationBuilder migrationBuilder){
foreach(var table in new[]{"Categories","Products"}){
migrationBuilder.AddColumn<string>("ImageBase64",table,"nvarchar(max)",schema:"dbo",nullable:true);
migrationBuilder.AddColumn<string>("ImageSha256",table,"char(64)",schema:"dbo",nullable:true);
migrationBuilder.AddColumn<int>("ImageSizeBytes",table,"int",schema:"dbo",nullable:true);
// A row holds either no photo or a complete one that is scoped to a tenant and an outlet.
// DATALENGTH counts two bytes per nvarchar character, so the 88000-byte limit is 44000 characters.
// A 32768-byte image encodes to 4*ceil(32768/3) = 43692 base64 characters, so it fits.
migrationBuilder.AddCheckConstraint("CK_"+table+"_CataloguePhoto",table,"([ImageBase64] IS NULL AND [ImageSha256] IS NULL AND [ImageSizeBytes] IS NULL) OR ([ImageBase64] IS NOT NULL AND [ImageSha256] IS NOT NULL AND LEN([ImageSha256])=64 AND [ClientTenantId] IS NOT NULL AND [OutletId] IS NOT NULL AND [ImageSizeBytes] IS NOT NULL AND [ImageSizeBytes] BETWEEN 1 AND 32768 AND DATALENGTH([ImageBase64]) BETWEEN 1 AND 88000)","dbo");
}}
protected override void Down(MigrationBuilder migrationBuilder){
// This check runs before any drop, so stored photos are never discarded; the THROW stops the
// downgrade.
migrationBuilder.Sql("IF EXISTS(SELECT 1 FROM dbo.Products WHERE ImageBase64 IS NOT NULL) OR EXISTS(SELECT 1 FROM dbo.Categories WHERE ImageBase64 IS NOT NULL) THROW 51413,'Export catalogue photos before a destructive downgrade.',1;");
foreach(var table in new[]{"Categories","Products"}){
// The constraint references the photo columns, so it is dropped first; SQL Server rejects dropping
// a column that a check constraint depends on.
migrationBuilder.DropCheckConstraint("CK_"+table+"_CataloguePhoto",table,"dbo");
foreach(var column in new[]{"ImageBase64","ImageSha256","ImageSizeBytes"})migrationBuilder.DropColumn(column,table,"dbo");}}}
