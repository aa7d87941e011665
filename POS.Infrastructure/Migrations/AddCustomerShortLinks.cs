/*
 * Creates short customer link codes that point at a repair or invoice document token, plus the
 * one-time code challenges raised against a link. Down removes both.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260908120000_AddCustomerShortLinks")]
public sealed class AddCustomerShortLinks : Migration
{
 protected override void Up(MigrationBuilder m)
 {
 // The binary collation makes Code comparisons case-sensitive, so 'aB3' and 'Ab3' are different
 // codes. The document constraint allows one link per tenant, type and token. CodeHash fits a
 // 32-byte digest. The (LinkId,CreatedAt) and (Recipient,CreatedAt) indexes serve lookups of
 // recent challenges per link or per phone number.
 m.Sql("""
CREATE TABLE dbo.CustomerShortLinks(
 Id bigint IDENTITY PRIMARY KEY,Code varchar(8) COLLATE Latin1_General_100_BIN2 NOT NULL,
 ClientTenantId int NOT NULL,OutletId int NOT NULL,DocumentType varchar(10) NOT NULL CHECK(DocumentType IN('Repair','Invoice')),
 DocumentToken uniqueidentifier NOT NULL,CreatedAt datetime2 NOT NULL DEFAULT(SYSUTCDATETIME()),
 ExpiresAt datetime2 NOT NULL,RevokedAt datetime2 NULL,
 CONSTRAINT UX_CustomerShortLinks_Code UNIQUE(Code),
 CONSTRAINT UX_CustomerShortLinks_Document UNIQUE(ClientTenantId,DocumentType,DocumentToken));
CREATE TABLE dbo.CustomerLinkChallenges(
 Id uniqueidentifier PRIMARY KEY,LinkId bigint NOT NULL REFERENCES dbo.CustomerShortLinks(Id),
 Code varchar(8) COLLATE Latin1_General_100_BIN2 NOT NULL,Recipient varchar(12) NOT NULL,CodeHash varbinary(32) NOT NULL,
 Attempts int NOT NULL DEFAULT(0),CreatedAt datetime2 NOT NULL DEFAULT(SYSUTCDATETIME()),ExpiresAt datetime2 NOT NULL,ConsumedAt datetime2 NULL);
CREATE INDEX IX_CustomerLinkChallenges_Throttle ON dbo.CustomerLinkChallenges(LinkId,CreatedAt);
CREATE INDEX IX_CustomerLinkChallenges_Phone ON dbo.CustomerLinkChallenges(Recipient,CreatedAt);
""");
 }
 protected override void Down(MigrationBuilder m)
 {
 // Challenges are dropped first because they reference CustomerShortLinks.
 m.Sql("DROP TABLE dbo.CustomerLinkChallenges; DROP TABLE dbo.CustomerShortLinks;");
 }
}
