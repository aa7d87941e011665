/*
 * Adds coordinated period closing. A period can point at a close operation, each hub taking part
 * records its checkpoints and acknowledgement, and one fence row per operation holds the frozen
 * checkpoints. Triggers then reject journal and line changes in a Closed period, or in a Closing
 * period unless the session is marked as outlet financial replay.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911130000_AddCoordinatedPeriodClosing")]
public sealed class AddCoordinatedPeriodClosing : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // Participants are keyed by operation and hub, so each hub appears once per close. Their
        // checkpoints stay null until reported, while a fence row needs both checkpoints when it
        // is inserted.
        m.Sql(@"ALTER TABLE dbo.AccountingPeriods ADD CloseOperationId uniqueidentifier NULL;
CREATE TABLE dbo.OutletPeriodCloseParticipants(
 CloseOperationId uniqueidentifier NOT NULL,ClientTenantId int NOT NULL,OutletId int NOT NULL,HubId nvarchar(120) NOT NULL,
 LegacyCheckpoint bigint NULL,FeatureCheckpoint bigint NULL,AcknowledgedAtUtc datetime2 NULL,
 CONSTRAINT PK_OutletPeriodCloseParticipants PRIMARY KEY(CloseOperationId,HubId));
CREATE TABLE dbo.OutletPeriodCloseFences(
 CloseOperationId uniqueidentifier NOT NULL PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,
 LegacyCheckpoint bigint NOT NULL,FeatureCheckpoint bigint NOT NULL);
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletPeriodCloseParticipants');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletPeriodCloseParticipants AFTER INSERT');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletPeriodCloseFences');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletPeriodCloseFences AFTER INSERT');", false);
        // Both inserted and deleted rows are checked, so moving a journal out of a frozen period
        // fails just as posting into one does. HOLDLOCK keeps the matched period rows locked until
        // the transaction ends. A SESSION_CONTEXT value of 1 lets replay write into a Closing
        // period; an absent or non-numeric value counts as 0 and the write fails with 51430.
        m.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Finance_PeriodJournalGuard ON dbo.FinancialJournals AFTER INSERT,UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT 1 FROM (SELECT ClientTenantId,OccurredAt FROM inserted UNION SELECT ClientTenantId,OccurredAt FROM deleted) j
 JOIN dbo.AccountingPeriods p WITH(HOLDLOCK) ON p.ClientTenantId=j.ClientTenantId AND CONVERT(date,j.OccurredAt) BETWEEN p.StartDate AND p.EndDate
 WHERE p.Status=N'Closed' OR (p.Status=N'Closing' AND ISNULL(TRY_CONVERT(int,SESSION_CONTEXT(N'OutletFinancialReplay')),0)<>1))
 THROW 51430,'This accounting period is frozen or closed. Post in an open period or cancel closing through Cloud.',1;
END;", false);
        // Lines carry no date or tenant, so the period is found through the parent journal's
        // tenant and OccurredAt.
        m.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Finance_PeriodLineGuard ON dbo.FinancialJournalLines AFTER INSERT,UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT 1 FROM (SELECT FinancialJournalId FROM inserted UNION SELECT FinancialJournalId FROM deleted) l
 JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId
 JOIN dbo.AccountingPeriods p WITH(HOLDLOCK) ON p.ClientTenantId=j.ClientTenantId AND CONVERT(date,j.OccurredAt) BETWEEN p.StartDate AND p.EndDate
 WHERE p.Status=N'Closed' OR (p.Status=N'Closing' AND ISNULL(TRY_CONVERT(int,SESSION_CONTEXT(N'OutletFinancialReplay')),0)<>1))
 THROW 51430,'This accounting period is frozen or closed. Post in an open period or cancel closing through Cloud.',1;
END;", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain closing participants and frozen checkpoints.");
}
