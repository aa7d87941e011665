/*
 * Decides which tables and columns a snapshot refresh may overwrite, depending on whether the hub
 * is primary.
 */
using System;
using POS.Infrastructure;

namespace POS.OutletHub;

public static class OutletSnapshotOwnership
{
    /// <summary>
    /// Unknown or non-bootstrapped tables are refused; a primary additionally needs the table's
    /// RefreshPrimary flag.
    /// </summary>
    public static bool CanRefreshTable(string table, bool isPrimary)
        => OutletSyncCatalog.Get(table) is { IsBootstrapped: true } contract
           && (!isPrimary || contract.RefreshPrimary);

    /// <summary>
    /// Non-primary hubs may refresh any column. On a primary, StockQuantity on Products or
    /// ProductVariants and Status or UpdatedAt on DiningTables stay local, matched
    /// case-insensitively.
    /// </summary>
    public static bool CanRefreshColumn(string table, string column, bool isPrimary)
        => !isPrimary
           || (!(table.Equals("Products", StringComparison.OrdinalIgnoreCase) ||
                 table.Equals("ProductVariants", StringComparison.OrdinalIgnoreCase)) ||
               !column.Equals("StockQuantity", StringComparison.OrdinalIgnoreCase))
           && (!table.Equals("DiningTables", StringComparison.OrdinalIgnoreCase) ||
               (!column.Equals("Status", StringComparison.OrdinalIgnoreCase) &&
                !column.Equals("UpdatedAt", StringComparison.OrdinalIgnoreCase)));
}
