/*
 * Reads and writes the subscription side of the owner-admin repository with raw ADO.NET commands
 * built on the EF Core context's own connection. Plans are listed and upserted, and a save
 * rewrites the plan's feature set inside one serializable transaction. A tenant's current
 * subscription is read together with its usage counts and feature flags, and so are its recent
 * events and alerts. The tenant comes from ResolveSubscriptionTenant. Each method awaits
 * EnsureOpenAsync before running its first command, and later commands in the same method reuse
 * that open connection.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    public async Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default)
    {
        // Only plans that are both active and published are returned, ordered by DisplayOrder and
        // then Name. STRING_AGG builds the included feature codes into one comma-separated string,
        // and COALESCE turns a plan with no included features into an empty string instead of
        // NULL.
        await using var command=context.Database.GetDbConnection().CreateCommand(); command.CommandText="""
SELECT p.Code,p.Name,p.Description,p.MonthlyPrice,p.QuarterlyPrice,p.AnnualPrice,p.Currency,p.MaxOutlets,p.MaxUsers,
 p.MaxDevicesPerOutlet,p.IsActive,p.IsPublished,p.IsFeatured,p.IsCustomQuote,p.BadgeText,p.OfferText,
 p.CallToActionText,p.AccentTheme,p.DisplayOrder,p.AppEntitlementsJson,
 COALESCE((SELECT STRING_AGG(pf.FeatureCode,N',') FROM dbo.SubscriptionPlanFeatures pf
           WHERE pf.PlanCode=p.Code AND pf.IsIncluded=1),N'') IncludedFeatureCodes
FROM dbo.SubscriptionPlans p
WHERE p.IsActive=1 AND p.IsPublished=1
ORDER BY DisplayOrder,Name;
"""; await EnsureOpenAsync(cancellationToken);
        // Each row is mapped by ReadSubscriptionPlan, in the order the query returns them.
        var plans=new List<SubscriptionPlanDto>(); await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken)) plans.Add(ReadSubscriptionPlan(reader)); return plans;
    }
    public async Task<SubscriptionPlanDto> SaveSubscriptionPlanAsync(SubscriptionPlanDto request,CancellationToken cancellationToken=default)
    {
        // The featured-flag reset, the plan upsert and the feature MERGE run as one batch in a
        // serializable transaction. Either all three commit or none does, and concurrent saves
        // cannot interleave between the existence check and the insert.
        await EnsureOpenAsync(cancellationToken); await using var transaction=await context.Database.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);
        // When the request is featured, every other featured plan is cleared first. On update, an
        // app list that serializes to exactly [] (for example an empty collection) keeps the
        // stored AppEntitlementsJson; on insert, [] is stored as given. The MERGE source is the
        // distinct requested codes that match an active FeatureDefinitions row, so unknown or
        // inactive codes are dropped. Example: the plan has A and B and the request sends B and C,
        // with C active. A is deleted, B is set included and C is inserted.
        try{await using var command=context.Database.GetDbConnection().CreateCommand();command.Transaction=transaction.GetDbTransaction();command.CommandText="""
IF @IsFeatured=1
BEGIN
    UPDATE dbo.SubscriptionPlans
    SET IsFeatured=0,UpdatedAt=SYSUTCDATETIME()
    WHERE Code<>@Code AND IsFeatured=1;
END;

IF EXISTS(SELECT 1 FROM dbo.SubscriptionPlans WHERE Code=@Code)
BEGIN
    UPDATE dbo.SubscriptionPlans
    SET Name=@Name,Description=@Description,MonthlyPrice=@MonthlyPrice,QuarterlyPrice=@QuarterlyPrice,
        AnnualPrice=@AnnualPrice,Currency=@Currency,MaxOutlets=@MaxOutlets,MaxUsers=@MaxUsers,
        MaxDevicesPerOutlet=@MaxDevicesPerOutlet,IsActive=@IsActive,IsPublished=@IsPublished,
        IsFeatured=@IsFeatured,IsCustomQuote=@IsCustomQuote,BadgeText=@BadgeText,OfferText=@OfferText,
        CallToActionText=@CallToActionText,AccentTheme=@AccentTheme,DisplayOrder=@DisplayOrder,
        AppEntitlementsJson=CASE WHEN @PlanApps=N'[]' THEN AppEntitlementsJson ELSE @PlanApps END,UpdatedAt=SYSUTCDATETIME()
    WHERE Code=@Code;
END
ELSE
BEGIN
    INSERT dbo.SubscriptionPlans
    (
        Code,Name,Description,MonthlyPrice,QuarterlyPrice,AnnualPrice,Currency,MaxOutlets,MaxUsers,
        MaxDevicesPerOutlet,IsActive,IsPublished,IsFeatured,IsCustomQuote,BadgeText,OfferText,
        CallToActionText,AccentTheme,DisplayOrder,AppEntitlementsJson,CreatedAt,UpdatedAt
    )
    VALUES
    (
        @Code,@Name,@Description,@MonthlyPrice,@QuarterlyPrice,@AnnualPrice,@Currency,@MaxOutlets,@MaxUsers,
        @MaxDevicesPerOutlet,@IsActive,@IsPublished,@IsFeatured,@IsCustomQuote,@BadgeText,@OfferText,
        @CallToActionText,@AccentTheme,@DisplayOrder,@PlanApps,SYSUTCDATETIME(),SYSUTCDATETIME()
    );
END;

MERGE dbo.SubscriptionPlanFeatures WITH(HOLDLOCK) target
USING(SELECT DISTINCT @Code PlanCode,f.Code FeatureCode FROM OPENJSON(@FeatureCodesJson) j
 JOIN dbo.FeatureDefinitions f ON f.Code=j.[value] AND f.IsActive=1) source
ON target.PlanCode=source.PlanCode AND target.FeatureCode=source.FeatureCode
WHEN MATCHED THEN UPDATE SET IsIncluded=1
WHEN NOT MATCHED THEN INSERT(PlanCode,FeatureCode,IsIncluded) VALUES(source.PlanCode,source.FeatureCode,1)
WHEN NOT MATCHED BY SOURCE AND target.PlanCode=@Code THEN DELETE;
""";
Add(command,"@Code",request.Code);Add(command,"@Name",request.Name);Add(command,"@Description",request.Description);
// Nullable prices are sent as DBNull when they have no value, so the columns are stored as NULL
// rather than zero.
Add(command,"@MonthlyPrice",request.MonthlyPrice.HasValue?request.MonthlyPrice.Value:DBNull.Value);
Add(command,"@QuarterlyPrice",request.QuarterlyPrice.HasValue?request.QuarterlyPrice.Value:DBNull.Value);
Add(command,"@AnnualPrice",request.AnnualPrice.HasValue?request.AnnualPrice.Value:DBNull.Value);
Add(command,"@Currency",request.Currency);Add(command,"@MaxOutlets",request.MaxOutlets);Add(command,"@MaxUsers",request.MaxUsers);
Add(command,"@MaxDevicesPerOutlet",request.MaxDevicesPerOutlet);Add(command,"@IsActive",request.IsActive);
Add(command,"@IsPublished",request.IsPublished);Add(command,"@IsFeatured",request.IsFeatured);Add(command,"@IsCustomQuote",request.IsCustomQuote);
Add(command,"@BadgeText",request.BadgeText);Add(command,"@OfferText",request.OfferText);Add(command,"@CallToActionText",request.CallToActionText);
Add(command,"@AccentTheme",request.AccentTheme);Add(command,"@DisplayOrder",request.DisplayOrder);
// Serialized as a JSON array so that OPENJSON in the MERGE can expand it into one row per code.
Add(command,"@FeatureCodesJson",System.Text.Json.JsonSerializer.Serialize(request.IncludedFeatureCodes));
// This serialized text is compared with N'[]' in the UPDATE branch, so an empty list must
// serialize to exactly [] for the stored entitlements to be kept.
Add(command,"@PlanApps",System.Text.Json.JsonSerializer.Serialize(request.AppEntitlements));
// A SqlException numbered 51000 is rolled back and rethrown as a BusinessRuleException carrying
// the server's message. Any other exception is rolled back and rethrown unchanged.
await command.ExecuteNonQueryAsync(cancellationToken);await transaction.CommitAsync(cancellationToken);}
catch(SqlException exception) when(exception.Number==51000){await transaction.RollbackAsync(cancellationToken);throw new BusinessRuleException(exception.Message,"Subscription could not be saved");}
catch{await transaction.RollbackAsync(cancellationToken);throw;}
// After the commit, the plan is re-read from the catalog and matched by code ignoring case, so the
// caller gets stored values such as the kept entitlements. First throws if the catalog has no plan
// with that code.
var catalog=await GetSubscriptionPlanCatalogAsync(cancellationToken);return catalog.Plans.First(plan=>plan.Code.Equals(request.Code,StringComparison.OrdinalIgnoreCase));
    }
    public async Task<TenantSubscriptionDto> GetSubscriptionAsync(int? clientTenantId = null,CancellationToken cancellationToken=default)
    {
        // ResolveSubscriptionTenant decides which tenant the query runs for.
        var tenantId=ResolveSubscriptionTenant(clientTenantId);
        await using var command=context.Database.GetDbConnection().CreateCommand();
        // One row is chosen by status rank: Active 1, GracePeriod 2, PastDue 3, Trial 4, anything
        // else 9. Ties go to the latest UpdatedAt, then the highest Id. Example: a newer Trial row
        // and an older Active row give the Active row. The three subqueries count active outlets,
        // active users and enabled hub registrations for the tenant.
        command.CommandText="""
SELECT TOP(1) s.Id,s.ClientTenantId,c.Code ClientCode,c.Name ClientName,s.PlanCode,
 COALESCE(p.Name,s.PlanCode,N'ZippiBill') PlanName,s.Status,s.BillingCycle,s.Amount,s.Currency,
 COALESCE(s.StartsAt,s.UpdatedAt,SYSUTCDATETIME()) StartsAt,s.EndsAt,
 s.GraceEndsAt,s.AutoRenew,s.CancelAtPeriodEnd,s.CancelledAt,s.CancellationReason,s.ExternalReference,s.Notes,
 s.MaxOutlets,s.MaxUsers,s.MaxDevicesPerOutlet,s.AppEntitlementsJson,
 COALESCE(s.UpdatedAt,s.StartsAt,SYSUTCDATETIME()) UpdatedAt,
 (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=s.ClientTenantId AND o.IsActive=1) OutletCount,
 (SELECT COUNT(*) FROM dbo.AuthUsers u WHERE u.ClientTenantId=s.ClientTenantId AND u.IsActive=1) UserCount,
 (SELECT COUNT(*) FROM dbo.OutletHubRegistrations d WHERE d.ClientTenantId=s.ClientTenantId AND d.IsEnabled=1) RegisteredDeviceCount
FROM dbo.TenantSubscriptions s
JOIN dbo.ClientTenants c ON c.Id=s.ClientTenantId
LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode
WHERE s.ClientTenantId=@ClientTenantId
ORDER BY CASE s.Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,
 s.UpdatedAt DESC,s.Id DESC;
""";Add(command,"@ClientTenantId",tenantId);
        await EnsureOpenAsync(cancellationToken);await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        // A tenant with no subscription row is reported as a business-rule error, not an empty
        // result.
        if(!await reader.ReadAsync(cancellationToken))throw new BusinessRuleException("No subscription exists for this client.");
        // The first reader is disposed before the feature query because SqlClient allows only one
        // open reader per connection unless MARS is enabled.
        var result=ReadSubscription(reader);await reader.DisposeAsync();
        await using var featureCommand=context.Database.GetDbConnection().CreateCommand();
        // A feature is listed if the tenant has enabled it or the subscription's plan includes it.
        // Both flags are returned, so a feature can be selected but not in the plan, or the
        // reverse. Core features come first, then the rest by name.
        featureCommand.CommandText="""
SELECT f.Code,f.Name,
 CAST(CASE WHEN tf.IsEnabled=1 THEN 1 ELSE 0 END AS bit) SelectedForBusiness,
 CAST(CASE WHEN pf.IsIncluded=1 THEN 1 ELSE 0 END AS bit) IncludedInPlan
FROM dbo.FeatureDefinitions f
LEFT JOIN dbo.TenantFeatures tf ON tf.ClientTenantId=@ClientTenantId AND tf.FeatureCode=f.Code
LEFT JOIN dbo.SubscriptionPlanFeatures pf ON pf.PlanCode=@PlanCode AND pf.FeatureCode=f.Code
WHERE tf.IsEnabled=1 OR pf.IsIncluded=1
ORDER BY f.IsCore DESC,f.Name;
""";Add(featureCommand,"@ClientTenantId",tenantId);Add(featureCommand,"@PlanCode",result.PlanCode);
        // EnsureOpenAsync is not repeated here because the connection is still open from the
        // subscription query.
        await using var featureReader=await featureCommand.ExecuteReaderAsync(cancellationToken);
        while(await featureReader.ReadAsync(cancellationToken))
            result.Features.Add(new(){Code=GetString(featureReader,"Code")!,Name=GetString(featureReader,"Name")!,SelectedForBusiness=GetBoolean(featureReader,"SelectedForBusiness"),IncludedInPlan=GetBoolean(featureReader,"IncludedInPlan")});
        return result;
    }
    public async Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int?clientTenantId=null,CancellationToken cancellationToken=default)
    {
        var tenantId=ResolveSubscriptionTenant(clientTenantId);await using var command=context.Database.GetDbConnection().CreateCommand();
        // Returns at most the 100 newest events. PlanName prefers the name stored on the event,
        // treating an empty string as missing, then the current plan name, then the plan code.
        command.CommandText="""
SELECT TOP(100) e.Id,e.ClientTenantId,e.TenantSubscriptionId,e.EventType,e.FromStatus,e.ToStatus,e.PlanCode,
 COALESCE(NULLIF(e.PlanName,N''),p.Name,e.PlanCode) PlanName,e.BillingCycle,e.Amount,e.Currency,
 e.StartsAt,e.EndsAt,e.PaymentStatus,e.PaymentReference,e.Reason,e.ActorName,e.CreatedAt
FROM dbo.TenantSubscriptionEvents e
LEFT JOIN dbo.SubscriptionPlans p ON p.Code=e.PlanCode
WHERE e.ClientTenantId=@ClientTenantId
ORDER BY e.CreatedAt DESC,e.Id DESC;
"""; Add(command,"@ClientTenantId",tenantId);
        // Id and CreatedAt are read directly rather than through the nullable helpers, so a NULL
        // in either column would throw.
        await EnsureOpenAsync(cancellationToken);var events=new List<SubscriptionEventDto>();await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken)) events.Add(new(){Id=reader.GetInt64(reader.GetOrdinal("Id")),ClientTenantId=GetInt32(reader,"ClientTenantId"),TenantSubscriptionId=GetNullableInt32(reader,"TenantSubscriptionId"),EventType=GetString(reader,"EventType"),FromStatus=GetString(reader,"FromStatus"),ToStatus=GetString(reader,"ToStatus"),PlanCode=GetString(reader,"PlanCode"),PlanName=GetString(reader,"PlanName"),BillingCycle=GetString(reader,"BillingCycle"),Amount=GetNullableDecimal(reader,"Amount"),Currency=GetString(reader,"Currency"),StartsAt=GetNullableDateTime(reader,"StartsAt"),EndsAt=GetNullableDateTime(reader,"EndsAt"),PaymentStatus=GetString(reader,"PaymentStatus"),PaymentReference=GetString(reader,"PaymentReference"),Reason=GetString(reader,"Reason"),ActorName=GetString(reader,"ActorName"),CreatedAt=reader.GetDateTime(reader.GetOrdinal("CreatedAt"))});
        return events;
    }
    public async Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int?clientTenantId=null,CancellationToken cancellationToken=default)
    {
        var tenantId=ResolveSubscriptionTenant(clientTenantId);await using var command=context.Database.GetDbConnection().CreateCommand();
        // Returns at most 30 alerts: unread ones first, then newest by CreatedAt and Id within
        // each group.
        command.CommandText="""
SELECT TOP(30) Id,ClientTenantId,AlertType,Severity,Title,Message,ActionLabel,CreatedAt,ReadAt
FROM dbo.TenantSubscriptionAlerts
WHERE ClientTenantId=@ClientTenantId
ORDER BY CASE WHEN ReadAt IS NULL THEN 0 ELSE 1 END,CreatedAt DESC,Id DESC;
"""; Add(command,"@ClientTenantId",tenantId);
        await EnsureOpenAsync(cancellationToken);var alerts=new List<SubscriptionAlertDto>();await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken)) alerts.Add(new(){Id=reader.GetInt64(reader.GetOrdinal("Id")),ClientTenantId=GetInt32(reader,"ClientTenantId"),AlertType=GetString(reader,"AlertType"),Severity=GetString(reader,"Severity"),Title=GetString(reader,"Title"),Message=GetString(reader,"Message"),ActionLabel=GetString(reader,"ActionLabel"),CreatedAt=reader.GetDateTime(reader.GetOrdinal("CreatedAt")),ReadAt=GetNullableDateTime(reader,"ReadAt")});
        return alerts;
    }
    public async Task MarkSubscriptionAlertReadAsync(long alertId,CancellationToken cancellationToken=default)
    {
        await using var command=context.Database.GetDbConnection().CreateCommand();
        // A super admin can mark any alert by Id, while other users can only mark alerts of their
        // resolved tenant. An Id from another tenant then updates no row and raises no error.
        // COALESCE keeps the first read time, so repeated calls do not move ReadAt.
        command.CommandText=currentUser.IsSuperAdmin?"""
UPDATE dbo.TenantSubscriptionAlerts
SET ReadAt=COALESCE(ReadAt,SYSUTCDATETIME())
WHERE Id=@Id;
""":"""
UPDATE dbo.TenantSubscriptionAlerts
SET ReadAt=COALESCE(ReadAt,SYSUTCDATETIME())
WHERE Id=@Id AND ClientTenantId=@ClientTenantId;
""";Add(command,"@Id",alertId);
        // The tenant parameter is added only for the filtered statement, since the super-admin SQL
        // does not reference it.
        if(!currentUser.IsSuperAdmin)Add(command,"@ClientTenantId",ResolveSubscriptionTenant(null));
        await EnsureOpenAsync(cancellationToken);await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
