/*
 * Creates a store of customer decisions on estimates, with at most one row per estimate because
 * EstimateId is unique. Each row holds the payload JSON and its 64-character hash, plus a
 * processing status that starts as Pending with an empty error. Rows are tenant-filtered and
 * inserts are checked by the tenant access predicate.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911150000_AddEstimateDecisionDelivery")]
public sealed class AddEstimateDecisionDelivery : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        m.Sql(@"CREATE TABLE dbo.OutletEstimateDecisions(
 Id uniqueidentifier NOT NULL PRIMARY KEY,EstimateId uniqueidentifier NOT NULL UNIQUE,
 ClientTenantId int NOT NULL,OutletId int NOT NULL,PayloadJson nvarchar(max) NOT NULL,
 PayloadHash varchar(64) NOT NULL,ProcessingStatus nvarchar(20) NOT NULL DEFAULT N'Pending',
 LastError nvarchar(2000) NOT NULL DEFAULT N'',CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy
 ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletEstimateDecisions,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletEstimateDecisions AFTER INSERT');", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain verified customer decisions.");
}
