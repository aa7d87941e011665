/*
 * Declares two immutable records: a parent-table scope given by table and column names with an
 * optional outlet column, and echo-suppression settings.
 */
using POS.Shared.Dtos;

namespace POS.Infrastructure;

public sealed record OutletCloudChangeParentScope(
    string ParentTable,
    string ChildForeignKeyColumn,
    string ParentKeyColumn,
    string ParentTenantColumn,
    string? ParentOutletColumn = null);

public sealed record OutletCloudChangeEchoSuppression(
    OutletCloudChangeEchoSuppressionKind Kind,
    string? StableOriginColumn,
    OutletUploadCoverage ReceiptStream);
