/*
 * Maps the template code ZB_CREDIT_APPROVAL_AMOUNT_OTP to the CREDIT module in
 * dbo.SmsEventModules. It updates an existing row first and inserts only when none exists, so Up
 * also succeeds where the row is already present.
 */
using System; using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
 [DbContext(typeof(PosDbContext)), Migration("20260917110000_AddCreditAmountSms")]
 public sealed class AddCreditAmountSms : Migration { protected override void Up(MigrationBuilder m){
m.Sql(@"-- Cloud-owned event routing. Preserve old registrations and retained queue payloads.
UPDATE dbo.SmsEventModules SET ModuleCode='CREDIT' WHERE TemplateCode='ZB_CREDIT_APPROVAL_AMOUNT_OTP';
IF NOT EXISTS(SELECT 1 FROM dbo.SmsEventModules WHERE TemplateCode='ZB_CREDIT_APPROVAL_AMOUNT_OTP')
 INSERT dbo.SmsEventModules(TemplateCode,ModuleCode) VALUES('ZB_CREDIT_APPROVAL_AMOUNT_OTP','CREDIT');");
}
 /// <summary>
 /// Down raises error 51000 while any SmsOutbox row still uses this template; otherwise it deletes
 /// only this one mapping row.
 /// </summary>
 protected override void Down(MigrationBuilder m){m.Sql(@"IF EXISTS(SELECT 1 FROM dbo.SmsOutbox WHERE TemplateCode='ZB_CREDIT_APPROVAL_AMOUNT_OTP')
 THROW 51000,'Amount-bearing credit approval messages exist. Retain this additive migration.',1;
DELETE dbo.SmsEventModules WHERE TemplateCode='ZB_CREDIT_APPROVAL_AMOUNT_OTP';");}
}}
