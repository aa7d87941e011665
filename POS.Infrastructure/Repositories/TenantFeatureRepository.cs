/*
 * Decides whether a tenant may use a feature with one raw SQL existence check over the tenant's
 * feature flags, its subscription and its plan's included features, so a missing row anywhere
 * yields false.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Repositories
{
    public sealed class TenantFeatureRepository(PosDbContext dbContext) : ITenantFeatureRepository
    {
        private readonly PosDbContext _dbContext = dbContext;
        public async Task<bool> IsEnabledAsync(int? tenantId, string featureCode, CancellationToken cancellationToken = default)
        {
            // Null, zero or negative ids match here, so they skip the query and count as enabled.
            if (tenantId is not > 0) return true;
            // The subscription qualifies if it is Trial or Active before EndsAt, or PastDue or
            // GracePeriod before GraceEndsAt; a null date means no limit.
            var result = await _dbContext.Database
                .SqlQueryRaw<int>("""
                SELECT CAST(CASE WHEN EXISTS
                (
                 SELECT 1
                 FROM dbo.TenantFeatures tf
                 JOIN dbo.TenantSubscriptions ts ON ts.ClientTenantId=tf.ClientTenantId
                 JOIN dbo.SubscriptionPlanFeatures pf ON pf.PlanCode=ts.PlanCode AND pf.FeatureCode=tf.FeatureCode AND pf.IsIncluded=1
                 WHERE tf.ClientTenantId=@p0 AND tf.FeatureCode=@p1 AND tf.IsEnabled=1
                   AND ((ts.Status IN(N'Trial',N'Active') AND (ts.EndsAt IS NULL OR ts.EndsAt>=SYSUTCDATETIME())) OR
                        (ts.Status IN(N'PastDue',N'GracePeriod') AND (ts.GraceEndsAt IS NULL OR ts.GraceEndsAt>=SYSUTCDATETIME())))
                ) THEN 1 ELSE 0 END AS int) AS Value
                """, tenantId.Value, featureCode)
                .SingleAsync(cancellationToken);
            // The CASE always returns exactly one row, 1 or 0.
            return result == 1;
        }
    }
}
