/*
 * Defines, for each table, how Cloud row changes are keyed and routed to tenants and outlets, and
 * checks that list once before any caller can use it. Each entry comes from a small factory helper
 * that fixes the scope kind and routing columns for one routing shape. The static constructor runs
 * Validate on Contracts, so a bad or missing entry makes the first use of the class throw, Get
 * included. Validate compares the list with the bootstrapped Cloud-authoritative and mixed tables
 * in OutletSyncCatalog, applies per-contract shape rules through ValidateContract, and throws once
 * with every error collected. Get finds one contract by table name, ignoring case.
 */
namespace POS.Infrastructure;

public static class OutletCloudChangeCatalog
{
    /// <summary>
    /// A validation failure here reaches callers as a TypeInitializationException wrapping the
    /// InvalidOperationException, and the type stays unusable for the rest of the process.
    /// </summary>
    static OutletCloudChangeCatalog()
    {
        // The Contracts initializer runs before this body, so the full list is already built when
        // it is checked.
        Validate(Contracts);
    }

    /// <summary>
    /// Read-only wrapper, so callers cannot swap entries after validation. Table names must be
    /// unique ignoring case. Entry order has no effect on Get or on the sorted validation messages.
    /// The second argument is the stable key, which may be composite, as with the three-column key
    /// of SharedExpenseReportRows.
    /// </summary>
    public static IReadOnlyList<OutletCloudChangeContract> Contracts { get; } =
        Array.AsReadOnly(
        [
            Outlet("SharedExpenseReportRows", ["ClientTenantId", "OutletId", "ExpenseSyncId"]),
            DualOutlet("OutletStockRoutes", ["Id"],
                "SourceOutletId", "DestinationOutletId"),
            Outlet("CustomOrderBookingChannels", ["Id"]),
            Global("BusinessProfiles", ["Code"]),
            Global("FeatureDefinitions", ["Code"]),
            Global("SubscriptionPlans", ["Code"]),
            Global("SubscriptionPlanFeatures", ["PlanCode", "FeatureCode"]),
            Global("LocationCountries", ["Code"]),
            Global("LocationStates", ["Code"]),
            Global("LocationCities", ["Id"]),
            Global("Permissions", ["Code"]),
            Global("Roles", ["Code"]),
            Global("RolePermissions", ["RoleId", "PermissionId"]),
            Global("ApprovalRules", ["Id"]),
            Global("ProductVariantNames", ["Name"]),

            Tenant("ClientTenants", ["Id"], "Id"),
            Tenant("TenantSubscriptions", ["Id"]),
            Tenant("TenantSubscriptionAlerts", ["Id"]),
            Tenant("TenantSubscriptionEvents", ["Id"]),
            Tenant("TenantFeatures", ["ClientTenantId", "FeatureCode"]),
            Tenant("TenantProvisioningSteps", ["ClientTenantId", "StepCode"]),
            Tenant("LegalEntities", ["Id"]),
            Tenant("TaxRegistrations", ["Id"]),
            Outlet("Outlets", ["Id"], outletColumn: "Id"),
            Outlet(
                "OutletTaxRegistrations",
                ["OutletId"],
                outletColumn: "OutletId"),
            Tenant("AuthUsers", ["Id"]),
            Tenant("StaffUsers", ["Id"]),
            StaffUserOutlet(),
            Global("AppSettings", ["Id"]),
            GlobalOrTenant("ProductUoms", ["Id"]),
            GlobalOrTenant("ProductCompatibilityGroups", ["Id"]),
            Tenant("BarcodeLabelSettings", ["Id"]),
            MixedOutletMaster("Categories"),
            MixedOutletMaster("Products"),
            MixedOutletMaster("ProductVariants"),
            OptionalOutlet("ReceiptTemplateSettings", ["Id"]),
            OptionalOutlet("JobsheetTemplateSettings", ["Id"]),
            GlobalOrTenant("RepairFaultDefinitions", ["Id"]),
            GlobalOrTenant("TaxRules", ["Id"]),
            Tenant("GstAmendments", ["Id"]),
            ParentDerived(
                "GstAmendmentOutletAcknowledgements",
                ["Id"],
                new OutletCloudChangeParentScope(
                    "GstAmendments",
                    "GstAmendmentId",
                    "Id",
                    "ClientTenantId"),
                "OutletId",
                OutletCloudChangeDeliveryPolicy.InlineRowOperation),
            Tenant("GstCompliancePeriods", ["Id"]),
            Tenant("GstReconciliationBatches", ["Id"]),
            ParentDerived(
                "GstReconciliationLines",
                ["Id"],
                new OutletCloudChangeParentScope(
                    "GstReconciliationBatches",
                    "GstReconciliationBatchId",
                    "Id",
                    "ClientTenantId")),
            MixedMaster("Customers"),
            MixedMaster("Suppliers"),
            Outlet("OutletShiftTemplates", ["Id"]),
            Outlet("EmployeeShiftAssignments", ["Id"]),
            Outlet("EmployeeShiftAssignmentAuditLogs", ["Id"]),
            OptionalOutlet("DiscountCoupons", ["Id"]),
            Tenant("AccountingPeriods", ["Id"]),
            OptionalOutlet("FinancialApprovalThresholds", ["Id"]),
            Outlet("PrintRoutes", ["Id"]),
            Outlet("PrintRetentionSettings", ["Id"]),
            ParentDerived(
                "GstAmendmentEvidence",
                ["GstAmendmentId"],
                new OutletCloudChangeParentScope(
                    "GstAmendments",
                    "GstAmendmentId",
                    "Id",
                    "ClientTenantId"),
                deliveryPolicy: OutletCloudChangeDeliveryPolicy.BoundedInlinePayload,
                payloadColumn: "Content",
                payloadHashColumn: "Sha256"),
            Tenant("GstAmendmentAlerts", ["Id"]),
            Outlet(
                "CustomerPortalSettings",
                ["ClientTenantId", "OutletId"],
                outletColumn: "OutletId"),
            Outlet("CustomerShortLinks", ["Id"]),
            Tenant("ClientSmsSettings", ["ClientTenantId"]),
            Outlet(
                "OutletSmsSettings",
                ["OutletId"],
                outletColumn: "OutletId"),
            TenantDefaultOutlet(
                "SmsPreferences",
                ["ClientTenantId", "OutletId", "TemplateCode"]),
            Global("SmsEventModules", ["TemplateCode"]),
            Tenant("SmsModuleGrants", ["ClientTenantId", "ModuleCode"]),
            Global("SmsTemplateRegistrations", ["Code"]),
            Global("SmsPlanLimits", ["PlanCode"])
        ]);

    /// <summary>
    /// Matching ignores case, so "outlets" returns the Outlets contract. An unknown name throws
    /// instead of returning null. A null name matches nothing, because validated table names are
    /// never blank, so it also gets the "no contract" exception. Validation rules out duplicate
    /// names, so SingleOrDefault never finds two matches.
    /// </summary>
    public static OutletCloudChangeContract Get(string tableName)
    {
        return Contracts.SingleOrDefault(
                   x => string.Equals(
                       x.TableName,
                       tableName,
                       StringComparison.OrdinalIgnoreCase)) ??
               throw new InvalidOperationException(
                   $"Table '{tableName}' has no Cloud change-feed contract.");
    }

    /// <summary>
    /// Takes any sequence, not only Contracts. Eligibility is still always judged against the
    /// shared OutletSyncCatalog. Errors from every check are gathered, and one exception is thrown
    /// only at the end.
    /// </summary>
    public static void Validate(IEnumerable<OutletCloudChangeContract> contracts)
    {
        ArgumentNullException.ThrowIfNull(contracts);
        // Enumerates the input once. The duplicate check, the name set and the per-contract loop
        // all read this array rather than re-running a lazy sequence.
        var materialized = contracts.ToArray();
        var errors = new List<string>();
        // Blank names are left out here because ValidateContract reports them. Grouping ignores
        // case, so "Roles" and "roles" count as one duplicate, and names are sorted so the message
        // is stable.
        var duplicateTables = materialized
            .Where(x => !string.IsNullOrWhiteSpace(x.TableName))
            .GroupBy(x => x.TableName, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (duplicateTables.Length > 0)
        {
            errors.Add(
                "Duplicate feed contracts: " +
                string.Join(", ", duplicateTables) + ".");
        }
        // A table needs a contract only if it is bootstrapped and its ownership is
        // CloudAuthoritative or Mixed. Every other table must stay out of the feed.
        var eligibleTables = OutletSyncCatalog.Tables
            .Where(
                x => x.IsBootstrapped &&
                     (x.Ownership == OutletTableOwnership.CloudAuthoritative ||
                      x.Ownership == OutletTableOwnership.Mixed))
            .Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var configuredTables = materialized
            .Where(x => !string.IsNullOrWhiteSpace(x.TableName))
            .Select(x => x.TableName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Eligible tables with no contract, sorted so the error text is deterministic.
        var missingTables = eligibleTables
            .Except(configuredTables, StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToArray();
        // Contracts whose table is not eligible. This includes names OutletSyncCatalog does not
        // list or has with another ownership.
        var extraTables = configuredTables
            .Except(eligibleTables, StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToArray();
        if (missingTables.Length > 0)
        {
            errors.Add(
                "Missing Cloud change-feed contracts: " +
                string.Join(", ", missingTables) + ".");
        }
        if (extraTables.Length > 0)
        {
            errors.Add(
                "Non-Cloud or non-bootstrapped tables cannot be captured: " +
                string.Join(", ", extraTables) + ".");
        }

        // Every contract is checked even after earlier failures, so one run reports every problem.
        foreach (var contract in materialized)
        {
            ValidateContract(contract, errors);
        }
        // Messages are joined with spaces, and each one ends with its own period.
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(
                "Cloud change-feed catalog validation failed. " +
                string.Join(" ", errors));
        }
    }

    /// <summary>
    /// Appends shape errors for one contract to the shared list and throws nothing itself, so
    /// Validate can keep going.
    /// </summary>
    private static void ValidateContract(
        OutletCloudChangeContract contract,
        ICollection<string> errors)
    {
        // Label for the messages, so an unnamed contract still produces readable errors.
        var table = string.IsNullOrWhiteSpace(contract.TableName)
            ? "<unnamed>"
            : contract.TableName;
        if (string.IsNullOrWhiteSpace(contract.TableName))
        {
            errors.Add("A feed contract has no table name.");
        }
        // The null-safe pattern comes first and short-circuits, so Any and Distinct never run on a
        // null list. Keys must be non-empty and non-blank, and unique ignoring case. For example,
        // ["Id", "id"] gives a distinct count of 1 against a count of 2, so it fails.
        if (contract.StableKeyColumns is not { Count: > 0 } ||
            contract.StableKeyColumns.Any(string.IsNullOrWhiteSpace) ||
            contract.StableKeyColumns.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() != contract.StableKeyColumns.Count)
        {
            errors.Add($"{table} must declare one or more unique stable key columns.");
        }

        // Whitespace-only column names count as absent in all the checks below.
        var hasTenant = !string.IsNullOrWhiteSpace(contract.TenantColumn);
        var hasOutlet = !string.IsNullOrWhiteSpace(contract.OutletColumn);
        var hasSecondaryOutlet =
            !string.IsNullOrWhiteSpace(contract.SecondaryOutletColumn);
        var hasParent = contract.ParentScope is not null;
        // Each scope kind allows exactly one combination of routing fields. Anything extra or
        // anything missing is an error.
        switch (contract.ScopeKind)
        {
            case OutletCloudChangeScopeKind.Global:
                // Global tables carry no routing columns and must not ask for before-image
                // routing.
                if (hasTenant || hasOutlet || hasSecondaryOutlet || hasParent)
                {
                    errors.Add($"{table} is global and cannot declare tenant, outlet or parent routing columns.");
                }
                if (contract.RequiresBeforeImageRouting)
                {
                    errors.Add($"{table} is global and does not need before-image scope routing.");
                }
                break;
            // The same rule applies to both kinds: the tenant column is the only routing field.
            case OutletCloudChangeScopeKind.Tenant:
            case OutletCloudChangeScopeKind.GlobalOrTenant:
                if (!hasTenant || hasOutlet || hasSecondaryOutlet || hasParent)
                {
                    errors.Add($"{table} requires exactly one direct tenant routing column.");
                }
                break;
            // Both kinds need tenant and outlet columns, and neither may have a second outlet or a
            // parent.
            case OutletCloudChangeScopeKind.Outlet:
            case OutletCloudChangeScopeKind.OptionalOutlet:
                if (!hasTenant || !hasOutlet || hasSecondaryOutlet || hasParent)
                {
                    errors.Add($"{table} requires direct tenant and outlet routing columns.");
                }
                break;
            // Needs two outlet columns, such as the source and destination columns of
            // OutletStockRoutes.
            case OutletCloudChangeScopeKind.DualOutlet:
                if (!hasTenant || !hasOutlet || !hasSecondaryOutlet || hasParent)
                {
                    errors.Add($"{table} requires tenant, source outlet and destination outlet routing columns.");
                }
                break;
            // The default outlet is only checked for null, so the value 0 set by
            // TenantDefaultOutlet passes.
            case OutletCloudChangeScopeKind.TenantDefaultOutlet:
                if (!hasTenant || !hasOutlet || hasSecondaryOutlet || hasParent ||
                    contract.DefaultOutletId is null)
                {
                    errors.Add($"{table} requires tenant, outlet and a reserved default outlet value.");
                }
                break;
            // Tenant scope must come from the parent, so no direct tenant column is allowed. The
            // outlet column is optional: the acknowledgements table has one, and the
            // reconciliation lines table does not.
            case OutletCloudChangeScopeKind.ParentDerived:
                if (hasTenant || hasSecondaryOutlet || !hasParent)
                {
                    errors.Add($"{table} must derive tenant scope from exactly one parent route.");
                }
                break;
            // Tenant comes through the StaffUsers parent. The outlet column sits directly on the
            // row.
            case OutletCloudChangeScopeKind.StaffUserOutlet:
                if (hasTenant || !hasOutlet || hasSecondaryOutlet || !hasParent)
                {
                    errors.Add($"{table} must derive tenant scope from StaffUsers and carry a direct outlet column.");
                }
                break;
            // Catches enum values outside the named members, such as an integer cast.
            default:
                errors.Add($"{table} has an unknown scope kind.");
                break;
        }
        // Every non-global kind must route both row images. Without the before image, a row moving
        // out of a scope would produce no removal there.
        if (contract.ScopeKind != OutletCloudChangeScopeKind.Global &&
            !contract.RequiresBeforeImageRouting)
        {
            errors.Add($"{table} must route both before and after images so scope moves emit removals.");
        }
        // Applies whenever a parent is given, on top of the per-kind check. All four join columns
        // must be named.
        if (contract.ParentScope is { } parentScope)
        {
            if (string.IsNullOrWhiteSpace(parentScope.ParentTable) ||
                string.IsNullOrWhiteSpace(parentScope.ChildForeignKeyColumn) ||
                string.IsNullOrWhiteSpace(parentScope.ParentKeyColumn) ||
                string.IsNullOrWhiteSpace(parentScope.ParentTenantColumn))
            {
                errors.Add($"{table} has incomplete parent-derived scope metadata.");
            }
        }
        // Bounded inline delivery needs a payload column and a hash column that differ ignoring
        // case, and the payload must not be a key column. For example, GstAmendmentEvidence uses
        // Content and Sha256 with key GstAmendmentId, so it passes.
        if (contract.DeliveryPolicy ==
                OutletCloudChangeDeliveryPolicy.BoundedInlinePayload &&
            (string.IsNullOrWhiteSpace(contract.PayloadColumn) ||
             string.IsNullOrWhiteSpace(contract.PayloadHashColumn) ||
             contract.PayloadColumn.Equals(
                contract.PayloadHashColumn,
                StringComparison.OrdinalIgnoreCase) ||
             (contract.StableKeyColumns?.Contains(
                contract.PayloadColumn,
                StringComparer.OrdinalIgnoreCase) ?? false)))
        {
            errors.Add($"{table} requires distinct non-key payload and payload-hash columns for bounded inline delivery integrity.");
        }
        // Checks for null, not blank, so even an empty string here counts as declaring a payload
        // column.
        if (contract.DeliveryPolicy ==
                OutletCloudChangeDeliveryPolicy.InlineRowOperation &&
            (contract.PayloadColumn is not null || contract.PayloadHashColumn is not null))
        {
            errors.Add($"{table} cannot declare payload columns for inline delivery.");
        }
        // Mixed-master replay needs suppression by originating Hub operation receipt, with a
        // non-blank stable-origin column. The receipt stream must equal the table's UploadCoverage
        // in OutletSyncCatalog and must not be None or MissingContract. For example, Customers
        // uses MasterSnapshots, so OutletSyncCatalog must report MasterSnapshots for Customers.
        if (contract.Authority ==
            OutletCloudChangeAuthority.MixedMasterSnapshot)
        {
            var upload = OutletSyncCatalog.Get(contract.TableName).UploadCoverage;
            if (contract.EchoSuppression
                    is not
                {
                    Kind:
                        OutletCloudChangeEchoSuppressionKind
                            .OriginatingHubOperationReceipt,
                    ReceiptStream: var stream
                } ||
                    string.IsNullOrWhiteSpace(
                        contract.EchoSuppression.StableOriginColumn) ||
                    stream != upload ||
                    stream is OutletUploadCoverage.None or
                        OutletUploadCoverage.MissingContract)
            {
                errors.Add($"{table} mixed master replay requires stable-origin operation-receipt suppression.");
            }
        }
        else if (contract.EchoSuppression is not null)
        {
            // Every other authority must leave EchoSuppression null.
            errors.Add($"{table} is Cloud-authoritative and cannot declare Hub echo suppression.");
        }
    }

    /// <summary>
    /// The only factory that turns off before-image routing, as the Global rule requires.
    /// </summary>
    private static OutletCloudChangeContract Global(
        string table,
        IReadOnlyList<string> keys)
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.Global,
            RequiresBeforeImageRouting: false);
    }

    /// <summary>
    /// The tenant column defaults to ClientTenantId. ClientTenants passes "Id" because its own key
    /// is the tenant id.
    /// </summary>
    private static OutletCloudChangeContract Tenant(
        string table,
        IReadOnlyList<string> keys,
        string tenantColumn = "ClientTenantId")
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.Tenant,
            TenantColumn: tenantColumn,
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Sets the same columns as Tenant but a different scope kind, and ValidateContract checks both
    /// kinds the same way.
    /// </summary>
    private static OutletCloudChangeContract GlobalOrTenant(
        string table,
        IReadOnlyList<string> keys)
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.GlobalOrTenant,
            TenantColumn: "ClientTenantId",
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// The tenant and outlet columns are passed by position. Outlets and the settings tables keyed
    /// by outlet override the outlet column.
    /// </summary>
    private static OutletCloudChangeContract Outlet(
        string table,
        IReadOnlyList<string> keys,
        string tenantColumn = "ClientTenantId",
        string outletColumn = "OutletId")
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.Outlet,
            tenantColumn,
            outletColumn,
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Same columns as Outlet but a separate scope kind. It is validated under the same rule.
    /// </summary>
    private static OutletCloudChangeContract OptionalOutlet(
        string table,
        IReadOnlyList<string> keys)
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.OptionalOutlet,
            TenantColumn: "ClientTenantId",
            OutletColumn: "OutletId",
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Sets no defaults for either outlet column, so each caller must name both.
    /// </summary>
    private static OutletCloudChangeContract DualOutlet(
        string table,
        IReadOnlyList<string> keys,
        string outletColumn,
        string secondaryOutletColumn)
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.DualOutlet,
            TenantColumn: "ClientTenantId",
            OutletColumn: outletColumn,
            SecondaryOutletColumn: secondaryOutletColumn,
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Sets 0 as the reserved default outlet that the TenantDefaultOutlet rule requires to be
    /// present.
    /// </summary>
    private static OutletCloudChangeContract TenantDefaultOutlet(
        string table,
        IReadOnlyList<string> keys)
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.TenantDefaultOutlet,
            TenantColumn: "ClientTenantId",
            OutletColumn: "OutletId",
            DefaultOutletId: 0,
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Leaves the tenant column unset, as the ParentDerived rule demands. The defaults give inline
    /// row delivery with no payload columns, which passes the inline-delivery check.
    /// </summary>
    private static OutletCloudChangeContract ParentDerived(
        string table,
        IReadOnlyList<string> keys,
        OutletCloudChangeParentScope parent,
        string? outletColumn = null,
        OutletCloudChangeDeliveryPolicy deliveryPolicy =
            OutletCloudChangeDeliveryPolicy.InlineRowOperation,
        string? payloadColumn = null,
        string? payloadHashColumn = null)
    {
        return new OutletCloudChangeContract(
            table,
            keys,
            OutletCloudChangeScopeKind.ParentDerived,
            OutletColumn: outletColumn,
            ParentScope: parent,
            DeliveryPolicy: deliveryPolicy,
            PayloadColumn: payloadColumn,
            PayloadHashColumn: payloadHashColumn,
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Builds the one StaffUserOutlets contract. Its tenant comes from joining StaffUserId to
    /// StaffUsers.Id and reading ClientTenantId there.
    /// </summary>
    private static OutletCloudChangeContract StaffUserOutlet()
    {
        return new OutletCloudChangeContract(
            "StaffUserOutlets",
            ["StaffUserId", "OutletId"],
            OutletCloudChangeScopeKind.StaffUserOutlet,
            OutletColumn: "OutletId",
            ParentScope: new OutletCloudChangeParentScope(
                "StaffUsers",
                "StaffUserId",
                "Id",
                "ClientTenantId"),
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Tenant-scoped contract keyed by SyncId, which also serves as the stable-origin column. Its
    /// receipt stream MasterSnapshots must match the table's upload coverage for validation to
    /// pass.
    /// </summary>
    private static OutletCloudChangeContract MixedMaster(string table)
    {
        return new OutletCloudChangeContract(
            table,
            ["SyncId"],
            OutletCloudChangeScopeKind.Tenant,
            TenantColumn: "ClientTenantId",
            Authority: OutletCloudChangeAuthority.MixedMasterSnapshot,
            EchoSuppression: new OutletCloudChangeEchoSuppression(
                OutletCloudChangeEchoSuppressionKind
                    .OriginatingHubOperationReceipt,
                "SyncId",
                OutletUploadCoverage.MasterSnapshots),
            RequiresBeforeImageRouting: true);
    }

    /// <summary>
    /// Outlet-scoped version of MixedMaster that uses the CatalogSnapshots stream. It is used for
    /// Categories, Products and ProductVariants.
    /// </summary>
    private static OutletCloudChangeContract MixedOutletMaster(
        string table)
    {
        return new OutletCloudChangeContract(
            table,
            ["SyncId"],
            OutletCloudChangeScopeKind.Outlet,
            TenantColumn: "ClientTenantId",
            OutletColumn: "OutletId",
            Authority: OutletCloudChangeAuthority.MixedMasterSnapshot,
            EchoSuppression: new OutletCloudChangeEchoSuppression(
                OutletCloudChangeEchoSuppressionKind
                    .OriginatingHubOperationReceipt,
                "SyncId",
                OutletUploadCoverage.CatalogSnapshots),
            RequiresBeforeImageRouting: true);
    }
}
