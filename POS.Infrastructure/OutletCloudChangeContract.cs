/*
 * Immutable record describing one table's change-tracking contract: row key columns, scope kind,
 * optional tenant/outlet columns, delivery, payload, authority and echo settings; only the first
 * three are required.
 */
using System.Collections.Generic;

namespace POS.Infrastructure
{
    /// <summary>
    /// Record equality compares StableKeyColumns by reference unless the list type overrides
    /// Equals, so two contracts with equal key lists can differ.
    /// </summary>
    public sealed record OutletCloudChangeContract(
        string TableName,
        IReadOnlyList<string> StableKeyColumns,
        OutletCloudChangeScopeKind ScopeKind,
        string? TenantColumn = null,
        string? OutletColumn = null,
        string? SecondaryOutletColumn = null,
        OutletCloudChangeParentScope? ParentScope = null,
        OutletCloudChangeDeliveryPolicy DeliveryPolicy = OutletCloudChangeDeliveryPolicy.InlineRowOperation,
        string? PayloadColumn = null,
        string? PayloadHashColumn = null,
        int? DefaultOutletId = null,
        OutletCloudChangeAuthority Authority = OutletCloudChangeAuthority.CloudAuthoritative,
        OutletCloudChangeEchoSuppression? EchoSuppression = null,
        bool RequiresBeforeImageRouting = true);
}
