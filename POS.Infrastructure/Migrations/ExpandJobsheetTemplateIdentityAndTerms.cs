using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801230000_ExpandJobsheetTemplateIdentityAndTerms")]
public sealed class ExpandJobsheetTemplateIdentityAndTerms : Migration
{
    /// <summary>
    /// The NOT NULL columns need defaults so existing rows can take them, and the constraints are
    /// named so Down can drop them.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"ALTER TABLE dbo.JobsheetTemplateSettings ADD
 BusinessName nvarchar(180) NOT NULL CONSTRAINT DF_JobsheetTemplate_BusinessName DEFAULT N'',
 PhoneNumber nvarchar(40) NOT NULL CONSTRAINT DF_JobsheetTemplate_Phone DEFAULT N'',
 WhatsAppNumber nvarchar(40) NOT NULL CONSTRAINT DF_JobsheetTemplate_WhatsApp DEFAULT N'',
 Address nvarchar(600) NOT NULL CONSTRAINT DF_JobsheetTemplate_Address DEFAULT N'',
 TermsJson nvarchar(max) NOT NULL CONSTRAINT DF_JobsheetTemplate_TermsJson DEFAULT N'[]';", suppressTransaction: false);
        // The single terms text becomes a one-element JSON array. STRING_ESCAPE escapes backslash,
        // quotes and control characters, so a"b becomes ["a\"b"]. Only rows still at
        // '[]' are rewritten. BusinessName copies HeaderText, which is the tenant name in seeded
        // rows.
        migrationBuilder.Sql(@"UPDATE dbo.JobsheetTemplateSettings
SET BusinessName=HeaderText,
    TermsJson=N'[""'+STRING_ESCAPE(TermsAndConditions,'json')+N'""]'
WHERE TermsJson=N'[]';", suppressTransaction: false);
    }
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // A column cannot be dropped while its named default constraint exists, so the constraints
        // go first.
        migrationBuilder.Sql(@"ALTER TABLE dbo.JobsheetTemplateSettings DROP CONSTRAINT DF_JobsheetTemplate_BusinessName,DF_JobsheetTemplate_Phone,DF_JobsheetTemplate_WhatsApp,DF_JobsheetTemplate_Address,DF_JobsheetTemplate_TermsJson;
ALTER TABLE dbo.JobsheetTemplateSettings DROP COLUMN BusinessName,PhoneNumber,WhatsAppNumber,Address,TermsJson;", suppressTransaction: false);
    }
}
