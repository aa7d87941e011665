/*
 * Creates dbo.SmsReminderPolicies with at most one row per client tenant, keyed on ClientTenantId,
 * which must reference an existing ClientTenants row. Enabled defaults to 0 and UpdatedAt defaults
 * to the UTC time; Up has no existence guard.
 */
using System; using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
 [DbContext(typeof(PosDbContext)), Migration("20260917120000_AddSmsReminderPolicy")]
 public sealed class AddSmsReminderPolicy : Migration { protected override void Up(MigrationBuilder m){
m.Sql(@"CREATE TABLE dbo.SmsReminderPolicies(
 ClientTenantId int NOT NULL CONSTRAINT PK_SmsReminderPolicies PRIMARY KEY,
 Enabled bit NOT NULL CONSTRAINT DF_SmsReminderPolicies_Enabled DEFAULT 0,
 UpdatedAt datetime2 NOT NULL CONSTRAINT DF_SmsReminderPolicies_UpdatedAt DEFAULT SYSUTCDATETIME(),
 CONSTRAINT FK_SmsReminderPolicies_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id));");
}
 /// <summary>
 /// Down drops the table together with any stored policies.
 /// </summary>
 protected override void Down(MigrationBuilder m){m.Sql("DROP TABLE dbo.SmsReminderPolicies;");}
}}
