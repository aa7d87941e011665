/*
 * Retires stale subscription alerts by setting ReadAt, first once across all existing alerts, then
 * through a trigger that applies the same rule on each later insert or update of a subscription. A
 * renewal alert is stale when its subscription is not Active or Trial, has no EndsAt, or its
 * AlertKey lacks the prefix renewal-, EndsAt as yyyymmdd (style 112), hyphen. A lifecycle alert is
 * stale once the subscription is Active or Trial. Down drops the trigger but keeps ReadAt values
 * already set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260904120000_StrengthenSubscriptionAlertLifecycle")]
public class StrengthenSubscriptionAlertLifecycle : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
UPDATE a
SET ReadAt=COALESCE(a.ReadAt,SYSUTCDATETIME())
FROM dbo.TenantSubscriptionAlerts a
JOIN dbo.TenantSubscriptions s ON s.Id=a.TenantSubscriptionId
WHERE a.ReadAt IS NULL
AND
(
    (a.AlertType=N'Renewal' AND
     (s.Status NOT IN(N'Active',N'Trial') OR s.EndsAt IS NULL
      OR a.AlertKey NOT LIKE CONCAT(N'renewal-',CONVERT(nvarchar(8),s.EndsAt,112),N'-%')))
    OR
    (a.AlertType=N'Lifecycle' AND s.Status IN(N'Active',N'Trial'))
);

""");
        // The trigger joins only the inserted rows, so one pass covers a multi-row update. When
        // EndsAt moves, keys built from the old date stop matching and those alerts get marked
        // read. SET NOCOUNT ON keeps the trigger's own row counts from reaching the statement that
        // fired it.
        migrationBuilder.Sql("""
CREATE OR ALTER TRIGGER dbo.TR_TenantSubscriptions_RetireStaleAlerts
ON dbo.TenantSubscriptions
AFTER INSERT, UPDATE
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE a
    SET ReadAt=COALESCE(a.ReadAt,SYSUTCDATETIME())
    FROM dbo.TenantSubscriptionAlerts a
    JOIN inserted s ON s.Id=a.TenantSubscriptionId
    WHERE a.ReadAt IS NULL
    AND
    (
        (a.AlertType=N'Renewal' AND
         (s.Status NOT IN(N'Active',N'Trial') OR s.EndsAt IS NULL
          OR a.AlertKey NOT LIKE CONCAT(N'renewal-',CONVERT(nvarchar(8),s.EndsAt,112),N'-%')))
        OR
        (a.AlertType=N'Lifecycle' AND s.Status IN(N'Active',N'Trial'))
    );
END;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS dbo.TR_TenantSubscriptions_RetireStaleAlerts;");
    }
}
