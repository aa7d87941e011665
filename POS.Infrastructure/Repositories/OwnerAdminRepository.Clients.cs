/*
 * Builds the list of client tenants in two passes over the EF context's connection. A stored
 * procedure supplies the base rows, and then one set-based health query supplies counts,
 * subscription details, hub status and tax and profile fields for every tenant. Health rows are
 * first collected into snapshots keyed by tenant id and then copied onto the matching list
 * entries. The first reader must be disposed before the health query runs, and the health query is
 * skipped entirely when the procedure returns no rows. A column probe decides whether one tax
 * column is selected or replaced by a constant.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// Lists tenants from the stored procedure, then fills each one from a single set-based query
    /// over all tenants. That query supplies setup, stock, subscription and hub figures, matched to
    /// the list by tenant Id.
    /// </summary>
    public async Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default)
    {
        // The command is created on the EF context's own connection, so both commands here run on
        // that connection rather than on a separate one.
        await using var cmd = context.Database.GetDbConnection().CreateCommand();
        // The procedure is called with no parameters, so it alone decides which tenants appear.
        // The health query below reads every ClientTenants row, and the merge keeps only the
        // tenants the procedure returned.
        cmd.CommandText = "dbo.usp_SuperAdmin_GetClients";
        // With StoredProcedure set, CommandText is sent as a procedure name rather than as a SQL
        // batch, so it must stay a bare name with no EXEC keyword or arguments.
        cmd.CommandType = CommandType.StoredProcedure;

        // The connection must be open before the first reader runs. The health command later
        // reuses it without opening it again.
        await EnsureOpenAsync(cancellationToken);

        // The list keeps the order in which the procedure returns rows. The merge below updates
        // entries in place, so the ORDER BY c.Id of the health query never changes the order the
        // caller sees.
        var list = new List<ClientTenantDto>();
        // The reader is disposed before the health query runs. SqlClient allows only one open
        // reader per connection unless multiple active result sets are enabled, so running
        // healthCmd while this reader is still open would throw.
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
        {
            // ReadClient maps one procedure row into a new DTO. Any field it fills that is also
            // assigned in the merge loop is only a starting value for tenants that have a health
            // row.
            while (await reader.ReadAsync(cancellationToken))
                list.Add(ReadClient(reader));
        }

        // With no tenants from the stored procedure, the health query is skipped and the empty
        // list is returned.
        if (list.Count > 0)
        {
            // RequireHsnForGstBilling is switched here in C# instead of with COL_LENGTH. Only one
            // of two fixed fragments is spliced into the SQL, and a missing column reads as false.
            var requireHsnSql = await TableColumnExistsAsync("RequireHsnForGstBilling", cancellationToken)
                ? "c.RequireHsnForGstBilling"
                : "CAST(0 AS bit)";

            // The health command shares the open connection and runs with no parameters and no
            // transaction. Its text is fixed apart from the one spliced fragment, which is always
            // one of the two constants above. It has no WHERE clause on c, so it covers every
            // tenant in the table.
            await using var healthCmd = context.Database.GetDbConnection().CreateCommand();
            // Each OUTER APPLY yields at most one row per tenant: the aggregates always yield
            // exactly one and the TOP (1) blocks yield one or none. The result therefore keeps one
            // row per ClientTenants row, and no join multiplies another block's counts.
            healthCmd.CommandText = @"SELECT c.Id AS ClientTenantId,
       CASE WHEN au.Id IS NULL THEN CAST(0 AS bit) ELSE au.IsActive END AS OwnerIsActive,
       au.CreatedAt AS OwnerCreatedAt,
       ownerLogin.LastOwnerLoginAt,
       ISNULL(outlets.OutletCount, 0) AS OutletCount,
       ISNULL(outlets.ActiveOutletCount, 0) AS ActiveOutletCount,
       outlets.FirstOutletCreatedAt,
       ISNULL(staff.StaffUserCount, 0) AS StaffUserCount,
       ISNULL(staff.ActiveStaffUserCount, 0) AS ActiveStaffUserCount,
       staff.FirstStaffUserCreatedAt,
       ISNULL(menus.MenuCount, 0) AS MenuCount,
       ISNULL(menus.ActiveMenuCount, 0) AS ActiveMenuCount,
       menus.FirstMenuCreatedAt,
       ISNULL(retail.ActiveCategoryCount,0) AS ActiveCategoryCount,
       ISNULL(retail.ActiveProductCount,0) AS ActiveProductCount,
       ISNULL(retail.PricedProductCount,0) AS PricedProductCount,
       ISNULL(retail.HsnMappedProductCount,0) AS HsnMappedProductCount,
       ISNULL(retail.UomConfiguredProductCount,0) AS UomConfiguredProductCount,
       ISNULL(retail.CostedProductCount,0) AS CostedProductCount,
       ISNULL(retail.ReorderConfiguredProductCount,0) AS ReorderConfiguredProductCount,
       ISNULL(retail.CommissionProductCount,0) AS CommissionProductCount,
       ISNULL(retail.StockedProductCount,0) AS StockedProductCount,
       ISNULL(retail.ActiveSupplierCount,0) AS ActiveSupplierCount,
       ISNULL(retail.CompletedGrnCount,0) AS CompletedGrnCount,
       ISNULL(retail.ActiveCustomerCount,0) AS ActiveCustomerCount,
       ISNULL(retail.OperatingExpenseCount,0) AS OperatingExpenseCount,
       ISNULL(retail.VariantProductCount,0) AS VariantProductCount,
       ISNULL(retail.SerialTrackedProductCount,0) AS SerialTrackedProductCount,
       ISNULL(retail.AvailableSerialCount,0) AS AvailableSerialCount,
       ISNULL(retail.BatchTrackedProductCount,0) AS BatchTrackedProductCount,
       ISNULL(retail.ActiveBatchCount,0) AS ActiveBatchCount,
       ISNULL(retail.PrintRouteCount,0) AS PrintRouteCount,
       ISNULL(retail.OnlinePrintBridgeCount,0) AS OnlinePrintBridgeCount,
       ISNULL(hubs.RegisteredHubCount,0) AS RegisteredHubCount,
       ISNULL(hubs.HubCoveredOutletCount,0) AS HubCoveredOutletCount,
       ISNULL(hubs.OperationalHubCount,0) AS OperationalHubCount,
       ISNULL(hubs.OnlineHubCount,0) AS OnlineHubCount,
       ISNULL(hubs.PendingHubUploadCount,0) AS PendingHubUploadCount,
       ISNULL(hubs.FailedHubOperationCount,0) AS FailedHubOperationCount,
       hubs.LastHubSeenAt,
       ISNULL(hubs.HubLastError,N'') AS HubLastError,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'IsGstRegistered') IS NULL THEN CAST(1 AS bit) ELSE c.IsGstRegistered END AS IsGstRegistered,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'Gstin') IS NULL THEN N'' ELSE c.Gstin END AS Gstin,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'LegalName') IS NULL THEN c.Name ELSE c.LegalName END AS LegalName,
       " + requireHsnSql + @" AS RequireHsnForGstBilling,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'BusinessProfileCode') IS NULL THEN N'GENERAL_RETAIL' ELSE c.BusinessProfileCode END AS BusinessProfileCode,
       c.PreferredPosExperience,
       c.CanUseFoodPos,
       c.CanUseRetailPos,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'ProvisioningStatus') IS NULL THEN N'PendingSetup' ELSE c.ProvisioningStatus END AS ProvisioningStatus,
       COALESCE(subscription.Status,
           CASE WHEN COL_LENGTH('dbo.ClientTenants', 'SubscriptionStatus') IS NULL THEN N'Trial' ELSE c.SubscriptionStatus END) AS SubscriptionStatus,
       ISNULL(subscription.PlanCode,N'TRIAL') AS SubscriptionPlanCode,
       ISNULL(subscription.PlanName,N'Free trial') AS SubscriptionPlanName,
       ISNULL(subscription.BillingCycle,N'Trial') AS SubscriptionBillingCycle,
       subscription.EndsAt AS SubscriptionEndsAt,
       subscription.GraceEndsAt AS SubscriptionGraceEndsAt,
       ISNULL(subscription.MaxOutlets,1) AS SubscriptionMaxOutlets,
       ISNULL(subscription.MaxUsers,5) AS SubscriptionMaxUsers,
       ISNULL(subscription.MaxDevicesPerOutlet,2) AS SubscriptionMaxDevicesPerOutlet,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'TrialEndsAt') IS NULL THEN NULL ELSE c.TrialEndsAt END AS TrialEndsAt,
       features.EnabledFeatureCodes
FROM dbo.ClientTenants c
LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
OUTER APPLY
(
    SELECT STRING_AGG(tf.FeatureCode, ',') WITHIN GROUP (ORDER BY tf.FeatureCode) AS EnabledFeatureCodes
    FROM dbo.TenantFeatures tf
    WHERE tf.ClientTenantId=c.Id AND tf.IsEnabled=1
) features
OUTER APPLY
(
    SELECT MAX(s.CreatedAt) AS LastOwnerLoginAt
    FROM dbo.AuthSessions s
    WHERE s.AuthUserId = c.OwnerAuthUserId
) ownerLogin
OUTER APPLY
(
    SELECT COUNT(1) AS OutletCount,
           SUM(CASE WHEN o.IsActive = 1 THEN 1 ELSE 0 END) AS ActiveOutletCount,
           MIN(o.CreatedAt) AS FirstOutletCreatedAt
    FROM dbo.Outlets o
    WHERE o.ClientTenantId = c.Id
) outlets
OUTER APPLY
(
    SELECT COUNT(1) AS StaffUserCount,
           SUM(CASE WHEN su.IsActive = 1 THEN 1 ELSE 0 END) AS ActiveStaffUserCount,
           MIN(su.CreatedAt) AS FirstStaffUserCreatedAt
    FROM dbo.StaffUsers su
    WHERE su.ClientTenantId = c.Id
) staff
OUTER APPLY
(
    SELECT COUNT(1) AS MenuCount,
           SUM(CASE WHEN m.IsActive = 1 THEN 1 ELSE 0 END) AS ActiveMenuCount,
           MIN(m.CreatedAt) AS FirstMenuCreatedAt
    FROM dbo.Menus m
    INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
    WHERE o.ClientTenantId = c.Id
) menus
OUTER APPLY
(
    SELECT
      (SELECT COUNT(*) FROM dbo.Categories cat JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE cat.ClientTenantId=c.Id AND cat.IsActive=1 AND o.IsActive=1) ActiveCategoryCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1) ActiveProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND (p.SellingPrice>0 OR EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1 AND v.SellingPrice>0))) PricedProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND NULLIF(LTRIM(RTRIM(p.HsnCode)),N'') IS NOT NULL AND (NULLIF(LTRIM(RTRIM(p.GstType)),N'') IS NOT NULL OR p.TaxRate>0 OR p.CessRate>0)) HsnMappedProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND NULLIF(LTRIM(RTRIM(p.Uom)),N'') IS NOT NULL) UomConfiguredProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND (p.PurchasePrice>0 OR EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1 AND v.PurchasePrice>0))) CostedProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND (p.ReorderLevel>0 OR EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1 AND v.ReorderLevel>0))) ReorderConfiguredProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND p.SalesCommissionPercent>0) CommissionProductCount,
      (SELECT COUNT(DISTINCT ib.ProductId) FROM dbo.InventoryBalances ib JOIN dbo.Outlets o ON o.Id=ib.OutletId WHERE ib.ClientTenantId=c.Id AND o.IsActive=1 AND ib.Quantity<>0) StockedProductCount,
      (SELECT COUNT(*) FROM dbo.Suppliers s WHERE s.ClientTenantId=c.Id AND s.IsActive=1) ActiveSupplierCount,
      (SELECT COUNT(*) FROM dbo.GoodsReceiptNotes g WHERE g.ClientTenantId=c.Id AND g.Status=N'Completed') CompletedGrnCount,
      (SELECT COUNT(*) FROM dbo.Customers cu WHERE cu.ClientTenantId=c.Id AND cu.IsActive=1) ActiveCustomerCount,
      (SELECT COUNT(*) FROM dbo.OperatingExpenses oe WHERE oe.ClientTenantId=c.Id AND oe.IsDeleted=0) OperatingExpenseCount,
      (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1)) VariantProductCount,
      (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND p.TrackingMode=N'Serial') SerialTrackedProductCount,
      (SELECT COUNT(*) FROM dbo.ProductSerialItems s WHERE s.ClientTenantId=c.Id AND s.Status=N'Available') AvailableSerialCount,
      (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND p.TrackingMode=N'Batch') BatchTrackedProductCount,
      (SELECT COUNT(*) FROM dbo.ProductBatches b WHERE b.ClientTenantId=c.Id AND b.Quantity>b.ReservedQuantity AND (b.ExpiresAt IS NULL OR b.ExpiresAt>=CONVERT(date,SYSUTCDATETIME()))) ActiveBatchCount,
      (SELECT COUNT(*) FROM dbo.PrintRoutes pr JOIN dbo.Outlets o ON o.Id=pr.OutletId WHERE o.ClientTenantId=c.Id AND pr.IsActive=1) PrintRouteCount,
      (SELECT COUNT(*) FROM dbo.PrintBridgeStatuses pb JOIN dbo.Outlets o ON o.Id=pb.OutletId WHERE o.ClientTenantId=c.Id AND pb.IsOnline=1) OnlinePrintBridgeCount
) retail
OUTER APPLY
(
    SELECT TOP (1)
           s.PlanCode,
           ISNULL(p.Name,s.PlanCode) AS PlanName,
           s.Status,
           s.BillingCycle,
           s.EndsAt,
           s.GraceEndsAt,
           s.MaxOutlets,
           s.MaxUsers,
           s.MaxDevicesPerOutlet
    FROM dbo.TenantSubscriptions s
    LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode
    WHERE s.ClientTenantId=c.Id
    ORDER BY CASE WHEN s.Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod') THEN 0 ELSE 1 END,
             ISNULL(s.UpdatedAt,s.CreatedAt) DESC,
             s.Id DESC
) subscription
OUTER APPLY
(
    SELECT COUNT(CASE WHEN h.IsEnabled=1 THEN 1 END) AS RegisteredHubCount,
           COUNT(DISTINCT CASE WHEN h.IsEnabled=1 AND o.IsActive=1 THEN h.OutletId END) AS HubCoveredOutletCount,
           COUNT(CASE WHEN h.IsEnabled=1 AND h.OperationalDataReady=1 THEN 1 END) AS OperationalHubCount,
           COUNT(CASE WHEN h.IsEnabled=1
                            AND h.EntitlementExpiresAtUtc>SYSUTCDATETIME()
                            AND h.LastSeenAtUtc>=DATEADD(minute,-10,SYSUTCDATETIME())
                      THEN 1 END) AS OnlineHubCount,
           SUM(CASE WHEN h.IsEnabled=1 THEN h.PendingUploadCount ELSE 0 END) AS PendingHubUploadCount,
           SUM(CASE WHEN h.IsEnabled=1 THEN h.FailedOperationCount ELSE 0 END) AS FailedHubOperationCount,
           MAX(CASE WHEN h.IsEnabled=1 THEN h.LastSeenAtUtc END) AS LastHubSeenAt,
           (SELECT TOP (1) h2.LastError
            FROM dbo.OutletHubRegistrations h2
            WHERE h2.ClientTenantId=c.Id AND h2.IsEnabled=1
              AND NULLIF(LTRIM(RTRIM(h2.LastError)),N'') IS NOT NULL
            ORDER BY h2.UpdatedAtUtc DESC,h2.Id DESC) AS HubLastError
    FROM dbo.OutletHubRegistrations h
    INNER JOIN dbo.Outlets o ON o.Id=h.OutletId AND o.ClientTenantId=c.Id
    WHERE h.ClientTenantId=c.Id
) hubs
OUTER APPLY
(
    SELECT TOP (1)
           i.InvoiceNumber AS LatestInvoiceNumber,
           i.GrandTotal AS LatestInvoiceTotal,
           i.CreatedAt AS LatestInvoiceAt,
           o.Name AS LatestInvoiceOutletName
    FROM dbo.Invoices i
    LEFT JOIN dbo.Outlets o ON o.Id = i.OutletId
    WHERE i.ClientTenantId = c.Id
    ORDER BY i.CreatedAt DESC, i.Id DESC
) latestInvoice
OUTER APPLY
(
    SELECT TOP (1)
           g.GrnNumber AS LatestGrnNumber,
           g.Status AS LatestGrnStatus,
           g.CreatedAt AS LatestGrnAt,
           o.Name AS LatestGrnOutletName
    FROM dbo.GoodsReceiptNotes g
    INNER JOIN dbo.Outlets o ON o.Id = g.OutletId
    WHERE g.ClientTenantId = c.Id
    ORDER BY g.CreatedAt DESC, g.Id DESC
) latestGrn
OUTER APPLY
(
    SELECT TOP (1)
           s.ShiftNumber AS LatestShiftNumber,
           s.Status AS LatestShiftStatus,
           s.OpenedAt AS LatestShiftAt,
           o.Name AS LatestShiftOutletName
    FROM dbo.ShiftSessions s
    INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
    WHERE s.ClientTenantId = c.Id
    ORDER BY s.OpenedAt DESC, s.Id DESC
) latestShift
OUTER APPLY
(
    SELECT TOP (1)
           a.ActionName AS LatestApprovalActionName,
           a.IsApproved AS LatestApprovalIsApproved,
           a.CreatedAt AS LatestApprovalAt,
           a.OutletName AS LatestApprovalOutletName
    FROM dbo.ApprovalAuditLogs a
    WHERE a.ClientTenantId = c.Id
    ORDER BY a.CreatedAt DESC, a.Id DESC
) latestApproval
ORDER BY c.Id;";

            // Keyed by tenant id, so a repeated id would overwrite the earlier entry. The query
            // orders by c.Id and yields one row per tenant.
            var healthByClientId = new Dictionary<int, ClientTenantHealthSnapshot>();
            // Only one reader is open here, because the procedure's reader was disposed when its
            // using block ended. This reader is in turn disposed before the merge loop, which
            // needs no database access.
            await using (var reader = await healthCmd.ExecuteReaderAsync(cancellationToken))
            {
                // Zero counts come from the SQL, not from C#. For a tenant with no outlets,
                // COUNT(1) gives 0 while SUM gives NULL, and ISNULL turns that NULL into 0, so
                // GetInt32 sees 0 rather than NULL.
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Columns are read by their SELECT alias, so renaming an alias in the SQL text
                    // without changing the matching string here breaks that read.
                    var clientTenantId = GetInt32(reader, "ClientTenantId");
                    // Hub figures count only enabled registrations whose outlet belongs to the
                    // tenant. For example, two enabled hubs on one active outlet give
                    // RegisteredHubCount 2 and HubCoveredOutletCount 1. A hub last seen 12 minutes
                    // ago counts as registered but not online, because OnlineHubCount needs a
                    // sighting within 10 minutes and an unexpired entitlement.
                    healthByClientId[clientTenantId] = new ClientTenantHealthSnapshot
                    {
                        OwnerIsActive = GetBoolean(reader, "OwnerIsActive"),
                        OwnerLinkedAt = GetNullableDateTime(reader, "OwnerCreatedAt"),
                        OwnerLastLoginAt = GetNullableDateTime(reader, "LastOwnerLoginAt"),
                        OutletCount = GetInt32(reader, "OutletCount"),
                        ActiveOutletCount = GetInt32(reader, "ActiveOutletCount"),
                        FirstOutletCreatedAt = GetNullableDateTime(reader, "FirstOutletCreatedAt"),
                        StaffUserCount = GetInt32(reader, "StaffUserCount"),
                        ActiveStaffUserCount = GetInt32(reader, "ActiveStaffUserCount"),
                        FirstStaffUserCreatedAt = GetNullableDateTime(reader, "FirstStaffUserCreatedAt"),
                        MenuCount = GetInt32(reader, "MenuCount"),
                        ActiveMenuCount = GetInt32(reader, "ActiveMenuCount"),
                        FirstMenuCreatedAt = GetNullableDateTime(reader, "FirstMenuCreatedAt"),
                        ActiveCategoryCount = GetInt32(reader, "ActiveCategoryCount"),
                        ActiveProductCount = GetInt32(reader, "ActiveProductCount"),
                        PricedProductCount = GetInt32(reader, "PricedProductCount"),
                        HsnMappedProductCount = GetInt32(reader, "HsnMappedProductCount"),
                        UomConfiguredProductCount = GetInt32(reader, "UomConfiguredProductCount"),
                        CostedProductCount = GetInt32(reader, "CostedProductCount"),
                        ReorderConfiguredProductCount = GetInt32(reader, "ReorderConfiguredProductCount"),
                        CommissionProductCount = GetInt32(reader, "CommissionProductCount"),
                        StockedProductCount = GetInt32(reader, "StockedProductCount"),
                        ActiveSupplierCount = GetInt32(reader, "ActiveSupplierCount"),
                        CompletedGrnCount = GetInt32(reader, "CompletedGrnCount"),
                        ActiveCustomerCount = GetInt32(reader, "ActiveCustomerCount"),
                        OperatingExpenseCount = GetInt32(reader, "OperatingExpenseCount"),
                        VariantProductCount = GetInt32(reader, "VariantProductCount"),
                        SerialTrackedProductCount = GetInt32(reader, "SerialTrackedProductCount"),
                        AvailableSerialCount = GetInt32(reader, "AvailableSerialCount"),
                        BatchTrackedProductCount = GetInt32(reader, "BatchTrackedProductCount"),
                        ActiveBatchCount = GetInt32(reader, "ActiveBatchCount"),
                        PrintRouteCount = GetInt32(reader, "PrintRouteCount"),
                        OnlinePrintBridgeCount = GetInt32(reader, "OnlinePrintBridgeCount"),
                        RegisteredHubCount = GetInt32(reader, "RegisteredHubCount"),
                        HubCoveredOutletCount = GetInt32(reader, "HubCoveredOutletCount"),
                        OperationalHubCount = GetInt32(reader, "OperationalHubCount"),
                        OnlineHubCount = GetInt32(reader, "OnlineHubCount"),
                        PendingHubUploadCount = GetInt64(reader, "PendingHubUploadCount"),
                        FailedHubOperationCount = GetInt64(reader, "FailedHubOperationCount"),
                        LastHubSeenAt = GetNullableDateTime(reader, "LastHubSeenAt"),
                        HubLastError = GetString(reader, "HubLastError")
                    };
                    // The snapshot is read back from the dictionary so the optional columns below
                    // are set on the same instance that was just stored.
                    var snapshot = healthByClientId[clientTenantId];
                    // Each field below is read only when the result set carries that column and
                    // otherwise takes the default given here. These defaults match the SQL
                    // fallbacks for the same fields.
                    snapshot.IsGstRegistered = HasColumn(reader, "IsGstRegistered")
                        ? GetBoolean(reader, "IsGstRegistered")
                        : true;
                    // The SQL falls back to an empty string only when the Gstin column is missing;
                    // a NULL value in an existing column reaches GetString unchanged.
                    snapshot.Gstin = HasColumn(reader, "Gstin")
                        ? GetString(reader, "Gstin")
                        : string.Empty;
                    // This empty default is not final: the merge loop replaces a blank legal name
                    // with the tenant's Name.
                    snapshot.LegalName = HasColumn(reader, "LegalName")
                        ? GetString(reader, "LegalName")
                        : string.Empty;
                    // The && short-circuits, so a missing column yields false without the reader
                    // being asked for it.
                    snapshot.RequireHsnForGstBilling = HasColumn(reader, "RequireHsnForGstBilling")
                        && GetBoolean(reader, "RequireHsnForGstBilling");
                    snapshot.BusinessProfileCode = HasColumn(reader, "BusinessProfileCode")
                        ? GetString(reader, "BusinessProfileCode")
                        : "GENERAL_RETAIL";
                    snapshot.ProvisioningStatus = HasColumn(reader, "ProvisioningStatus")
                        ? GetString(reader, "ProvisioningStatus")
                        : "PendingSetup";
                    // The SQL already resolves the status in a fixed order: the chosen
                    // subscription row's Status, then ClientTenants.SubscriptionStatus, then Trial
                    // when that column is missing. A tenant with no subscription row therefore
                    // shows its ClientTenants value if the column exists.
                    snapshot.SubscriptionStatus = HasColumn(reader, "SubscriptionStatus")
                        ? GetString(reader, "SubscriptionStatus")
                        : "Trial";
                    // The SQL supplies TRIAL and Free trial when the tenant has no subscription
                    // row. PlanName also falls back to PlanCode when that code has no matching row
                    // in SubscriptionPlans.
                    snapshot.SubscriptionPlanCode = HasColumn(reader, "SubscriptionPlanCode")
                        ? GetString(reader, "SubscriptionPlanCode")
                        : "TRIAL";
                    snapshot.SubscriptionPlanName = HasColumn(reader, "SubscriptionPlanName")
                        ? GetString(reader, "SubscriptionPlanName")
                        : "Free trial";
                    snapshot.SubscriptionBillingCycle = HasColumn(reader, "SubscriptionBillingCycle")
                        ? GetString(reader, "SubscriptionBillingCycle")
                        : "Trial";
                    // End and grace times stay null both when no subscription row is chosen and
                    // when the chosen row leaves them unset, so a null value does not by itself
                    // mean there is no subscription.
                    snapshot.SubscriptionEndsAt = HasColumn(reader, "SubscriptionEndsAt")
                        ? GetNullableDateTime(reader, "SubscriptionEndsAt")
                        : null;
                    snapshot.SubscriptionGraceEndsAt = HasColumn(reader, "SubscriptionGraceEndsAt")
                        ? GetNullableDateTime(reader, "SubscriptionGraceEndsAt")
                        : null;
                    // The limits 1, 5 and 2 apply when no subscription row exists or the row's
                    // value is NULL. The sign-in device check does not use these figures: it reads
                    // its own subscription row and falls back to 0.
                    snapshot.SubscriptionMaxOutlets = HasColumn(reader, "SubscriptionMaxOutlets")
                        ? GetInt32(reader, "SubscriptionMaxOutlets")
                        : 1;
                    snapshot.SubscriptionMaxUsers = HasColumn(reader, "SubscriptionMaxUsers")
                        ? GetInt32(reader, "SubscriptionMaxUsers")
                        : 5;
                    snapshot.SubscriptionMaxDevicesPerOutlet = HasColumn(reader, "SubscriptionMaxDevicesPerOutlet")
                        ? GetInt32(reader, "SubscriptionMaxDevicesPerOutlet")
                        : 2;
                    // TrialEndsAt comes from ClientTenants, not from the subscription row, so it
                    // can be set while SubscriptionEndsAt is null, or the other way round.
                    snapshot.TrialEndsAt = HasColumn(reader, "TrialEndsAt")
                        ? GetNullableDateTime(reader, "TrialEndsAt")
                        : null;
                    // Feature codes arrive as one comma-joined string of enabled codes, ordered by
                    // code. STRING_AGG returns NULL for a tenant with no enabled features.
                    snapshot.EnabledFeatureCodes = HasColumn(reader, "EnabledFeatureCodes")
                        ? SplitCsv(GetString(reader, "EnabledFeatureCodes"))
                        : new List<string>();
                    // The latest invoice, goods receipt, shift and approval fields are filled only
                    // when the result set carries the matching column. Otherwise text fields are
                    // empty and the amount, flag and times are null.
                    snapshot.LatestInvoiceNumber = HasColumn(reader, "LatestInvoiceNumber") ? GetString(reader, "LatestInvoiceNumber") : string.Empty;
                    snapshot.LatestInvoiceOutletName = HasColumn(reader, "LatestInvoiceOutletName") ? GetString(reader, "LatestInvoiceOutletName") : string.Empty;
                    snapshot.LatestInvoiceTotal = HasColumn(reader, "LatestInvoiceTotal") ? GetNullableDecimal(reader, "LatestInvoiceTotal") : null;
                    snapshot.LatestInvoiceAt = HasColumn(reader, "LatestInvoiceAt") ? GetNullableDateTime(reader, "LatestInvoiceAt") : null;
                    snapshot.LatestGrnNumber = HasColumn(reader, "LatestGrnNumber") ? GetString(reader, "LatestGrnNumber") : string.Empty;
                    snapshot.LatestGrnOutletName = HasColumn(reader, "LatestGrnOutletName") ? GetString(reader, "LatestGrnOutletName") : string.Empty;
                    snapshot.LatestGrnStatus = HasColumn(reader, "LatestGrnStatus") ? GetString(reader, "LatestGrnStatus") : string.Empty;
                    snapshot.LatestGrnAt = HasColumn(reader, "LatestGrnAt") ? GetNullableDateTime(reader, "LatestGrnAt") : null;
                    snapshot.LatestShiftNumber = HasColumn(reader, "LatestShiftNumber") ? GetString(reader, "LatestShiftNumber") : string.Empty;
                    snapshot.LatestShiftOutletName = HasColumn(reader, "LatestShiftOutletName") ? GetString(reader, "LatestShiftOutletName") : string.Empty;
                    snapshot.LatestShiftStatus = HasColumn(reader, "LatestShiftStatus") ? GetString(reader, "LatestShiftStatus") : string.Empty;
                    snapshot.LatestShiftAt = HasColumn(reader, "LatestShiftAt") ? GetNullableDateTime(reader, "LatestShiftAt") : null;
                    snapshot.LatestApprovalActionName = HasColumn(reader, "LatestApprovalActionName") ? GetString(reader, "LatestApprovalActionName") : string.Empty;
                    snapshot.LatestApprovalOutletName = HasColumn(reader, "LatestApprovalOutletName") ? GetString(reader, "LatestApprovalOutletName") : string.Empty;
                    snapshot.LatestApprovalIsApproved = HasColumn(reader, "LatestApprovalIsApproved") ? GetNullableBoolean(reader, "LatestApprovalIsApproved") : null;
                    snapshot.LatestApprovalAt = HasColumn(reader, "LatestApprovalAt") ? GetNullableDateTime(reader, "LatestApprovalAt") : null;
                }
            }

            // Tenants absent from the health result keep the values ReadClient gave them. Health
            // rows whose tenant is not in the list are ignored.
            foreach (var client in list)
            {
                // TryGetValue leaves the DTO untouched when the procedure returned a tenant the
                // health query did not. Because the two commands share no transaction, this can
                // happen, for example, with a tenant removed between them.
                if (healthByClientId.TryGetValue(client.Id, out var snapshot))
                {
                    // OwnerIsActive is false both when the owner account is inactive and when no
                    // AuthUsers row matches the tenant's OwnerAuthUserId.
                    client.OwnerIsActive = snapshot.OwnerIsActive;
                    client.OwnerLinkedAt = snapshot.OwnerLinkedAt;
                    // The last login time is the newest AuthSessions.CreatedAt for the owner's
                    // auth user, counting revoked and expired sessions too. It is null when the
                    // owner has no session at all.
                    client.OwnerLastLoginAt = snapshot.OwnerLastLoginAt;
                    client.OutletCount = snapshot.OutletCount;
                    client.ActiveOutletCount = snapshot.ActiveOutletCount;
                    // First-created times are the MIN over all the tenant's outlets, active or
                    // not, and stay null when there are none. The same rule holds for staff users
                    // and menus below.
                    client.FirstOutletCreatedAt = snapshot.FirstOutletCreatedAt;
                    client.StaffUserCount = snapshot.StaffUserCount;
                    // Active counts are SUMs of CASE expressions over IsActive. For a tenant with
                    // 4 staff users of whom 1 is inactive, StaffUserCount is 4 and
                    // ActiveStaffUserCount is 3.
                    client.ActiveStaffUserCount = snapshot.ActiveStaffUserCount;
                    client.FirstStaffUserCreatedAt = snapshot.FirstStaffUserCreatedAt;
                    // Menus are tied to the tenant through their outlet, so a menu counts here
                    // only when its OutletId matches one of the tenant's Outlets rows.
                    client.MenuCount = snapshot.MenuCount;
                    client.ActiveMenuCount = snapshot.ActiveMenuCount;
                    client.FirstMenuCreatedAt = snapshot.FirstMenuCreatedAt;
                    // Category counts and most product counts require the row, its category and
                    // its outlet all to be active. Deactivating an outlet therefore drops its
                    // products from these figures even when each product is still active.
                    client.ActiveCategoryCount = snapshot.ActiveCategoryCount;
                    client.ActiveProductCount = snapshot.ActiveProductCount;
                    // A product counts as priced when its own SellingPrice is above 0 or any
                    // active variant has a SellingPrice above 0. For example, a product priced at
                    // 0 with one active variant priced at 50 is counted, but with only inactive
                    // variants it is not. Costed and reorder counts follow the same rule.
                    client.PricedProductCount = snapshot.PricedProductCount;
                    // HSN mapping needs a non-blank HsnCode plus either a non-blank GstType or a
                    // TaxRate or CessRate above 0, so a product with an HSN code but no tax
                    // setting is not counted.
                    client.HsnMappedProductCount = snapshot.HsnMappedProductCount;
                    client.UomConfiguredProductCount = snapshot.UomConfiguredProductCount;
                    client.CostedProductCount = snapshot.CostedProductCount;
                    client.ReorderConfiguredProductCount = snapshot.ReorderConfiguredProductCount;
                    client.CommissionProductCount = snapshot.CommissionProductCount;
                    // Stocked products are distinct ProductIds with a nonzero balance at an active
                    // outlet. A negative balance therefore counts, and a product stocked at three
                    // outlets counts once.
                    client.StockedProductCount = snapshot.StockedProductCount;
                    client.ActiveSupplierCount = snapshot.ActiveSupplierCount;
                    // Completed GRNs count only rows whose Status is exactly Completed, across all
                    // of the tenant's outlets whether active or not.
                    client.CompletedGrnCount = snapshot.CompletedGrnCount;
                    client.ActiveCustomerCount = snapshot.ActiveCustomerCount;
                    // Operating expenses count rows with IsDeleted 0, while suppliers and
                    // customers count rows with IsActive 1. None of these three counts checks an
                    // outlet.
                    client.OperatingExpenseCount = snapshot.OperatingExpenseCount;
                    // Unlike the counts above, the variant, serial and batch product counts check
                    // only the product's own IsActive and not its category or outlet.
                    client.VariantProductCount = snapshot.VariantProductCount;
                    client.SerialTrackedProductCount = snapshot.SerialTrackedProductCount;
                    client.AvailableSerialCount = snapshot.AvailableSerialCount;
                    client.BatchTrackedProductCount = snapshot.BatchTrackedProductCount;
                    // A batch counts as active when Quantity is above ReservedQuantity and it
                    // either has no expiry or expires on or after today's UTC date. For example,
                    // 10 on hand with 10 reserved is not counted, while 10 on hand with 9 reserved
                    // is.
                    client.ActiveBatchCount = snapshot.ActiveBatchCount;
                    client.PrintRouteCount = snapshot.PrintRouteCount;
                    // Print bridges count by their IsOnline flag alone, while hub online status is
                    // worked out from timestamps in the SQL.
                    client.OnlinePrintBridgeCount = snapshot.OnlinePrintBridgeCount;
                    client.RegisteredHubCount = snapshot.RegisteredHubCount;
                    client.HubCoveredOutletCount = snapshot.HubCoveredOutletCount;
                    // OperationalHubCount counts enabled hubs flagged OperationalDataReady,
                    // whether or not they are currently online.
                    client.OperationalHubCount = snapshot.OperationalHubCount;
                    client.OnlineHubCount = snapshot.OnlineHubCount;
                    // Pending uploads and failed operations are summed over enabled hubs only and
                    // are held as 64-bit values read with GetInt64.
                    client.PendingHubUploadCount = snapshot.PendingHubUploadCount;
                    client.FailedHubOperationCount = snapshot.FailedHubOperationCount;
                    client.LastHubSeenAt = snapshot.LastHubSeenAt;
                    // HubLastError is the non-blank LastError of the most recently updated enabled
                    // registration, with ties broken by the highest Id. It is an empty string when
                    // none has an error, and it is taken across all of the tenant's registrations
                    // whatever outlet they point to.
                    client.HubLastError = snapshot.HubLastError;
                    // IsGstRegistered reads as true when the column is missing, so tenants on a
                    // schema without that column are treated as registered.
                    client.IsGstRegistered = snapshot.IsGstRegistered;
                    client.Gstin = snapshot.Gstin;
                    // The SQL falls back to Name only when the LegalName column is missing. This
                    // check also covers a NULL or blank value in a column that exists.
                    client.LegalName = string.IsNullOrWhiteSpace(snapshot.LegalName)
                        ? client.Name
                        : snapshot.LegalName;
                    client.RequireHsnForGstBilling = snapshot.RequireHsnForGstBilling;
                    client.BusinessProfileCode = snapshot.BusinessProfileCode;
                    client.ProvisioningStatus = snapshot.ProvisioningStatus;
                    // The subscription row is chosen by ranking Trial, Active, PastDue and
                    // GracePeriod rows first, without checking EndsAt. Ties go to the newest
                    // UpdatedAt, or CreatedAt when UpdatedAt is null, and then to the highest Id.
                    // The sign-in check ranks and filters its rows differently, so the two can
                    // pick different rows for the same tenant.
                    client.SubscriptionStatus = snapshot.SubscriptionStatus;
                    client.SubscriptionPlanCode = snapshot.SubscriptionPlanCode;
                    client.SubscriptionPlanName = snapshot.SubscriptionPlanName;
                    client.SubscriptionBillingCycle = snapshot.SubscriptionBillingCycle;
                    client.SubscriptionEndsAt = snapshot.SubscriptionEndsAt;
                    client.SubscriptionGraceEndsAt = snapshot.SubscriptionGraceEndsAt;
                    client.SubscriptionMaxOutlets = snapshot.SubscriptionMaxOutlets;
                    client.SubscriptionMaxUsers = snapshot.SubscriptionMaxUsers;
                    client.SubscriptionMaxDevicesPerOutlet = snapshot.SubscriptionMaxDevicesPerOutlet;
                    client.TrialEndsAt = snapshot.TrialEndsAt;
                    // The client takes the snapshot's list instance itself. The snapshot
                    // dictionary is local to this method, so nothing else holds that list after
                    // the method returns.
                    client.EnabledFeatureCodes = snapshot.EnabledFeatureCodes;
                    client.LatestInvoiceNumber = snapshot.LatestInvoiceNumber;
                    client.LatestInvoiceOutletName = snapshot.LatestInvoiceOutletName;
                    client.LatestInvoiceTotal = snapshot.LatestInvoiceTotal;
                    client.LatestInvoiceAt = snapshot.LatestInvoiceAt;
                    client.LatestGrnNumber = snapshot.LatestGrnNumber;
                    client.LatestGrnOutletName = snapshot.LatestGrnOutletName;
                    client.LatestGrnStatus = snapshot.LatestGrnStatus;
                    client.LatestGrnAt = snapshot.LatestGrnAt;
                    client.LatestShiftNumber = snapshot.LatestShiftNumber;
                    client.LatestShiftOutletName = snapshot.LatestShiftOutletName;
                    client.LatestShiftStatus = snapshot.LatestShiftStatus;
                    client.LatestShiftAt = snapshot.LatestShiftAt;
                    client.LatestApprovalActionName = snapshot.LatestApprovalActionName;
                    client.LatestApprovalOutletName = snapshot.LatestApprovalOutletName;
                    client.LatestApprovalIsApproved = snapshot.LatestApprovalIsApproved;
                    client.LatestApprovalAt = snapshot.LatestApprovalAt;
                }
            }
        }

        // The list is returned in procedure order. Entries are merged where health rows exist, and
        // the list is empty when the procedure returned no rows.
        return list;
    }
}
