/*
 * Keeps a record of deleted rows. It creates outlet_sync.RecordDeletionHistory and
 * outlet_sync.RecordRecoveryReceipts under the tenant security policy. It then attaches an AFTER
 * DELETE trigger to each listed dbo table that exists, and each trigger copies every deleted row
 * as JSON into the history table. The history table must exist before the cursor creates the
 * triggers that write to it. Down is refused outright.
 */
using System; using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
 /// <summary>
 /// Up creates each table only when OBJECT_ID finds none, so a rerun keeps existing tables and
 /// their predicates. The ALTER SECURITY POLICY statements run through EXEC so that they compile
 /// only after the table exists. The filter predicate limits reads through
 /// Security.fn_TenantAccess(ClientTenantId), and the block predicate applies the same function to
 /// inserted rows.
 /// </summary>
 [DbContext(typeof(PosDbContext)), Migration("20260914180000_AddRecordRecoveryDeletionHistory")]
 public sealed class AddRecordRecoveryDeletionHistory : Migration { protected override void Up(MigrationBuilder migrationBuilder) {
    // The cursor takes its names from sys.tables, so listed tables that are absent from dbo are
    // skipped. For each table, the tenant value is d.ClientTenantId when that column exists;
    // otherwise it is SESSION_CONTEXT ClientTenantId converted to int, and COALESCE stores 0 when
    // that yields nothing. OutletId falls back to NULL. For example, a table with ClientTenantId
    // but no OutletId logs COALESCE(d.ClientTenantId,0) and NULL. CREATE OR ALTER lets a rerun
    // replace the triggers. FOR JSON PATH with WITHOUT_ARRAY_WRAPPER writes one object per deleted
    // row, and INCLUDE_NULL_VALUES keeps null columns.
    migrationBuilder.Sql(@"IF OBJECT_ID(N'outlet_sync.RecordDeletionHistory') IS NULL
BEGIN
CREATE TABLE outlet_sync.RecordDeletionHistory(
 Id bigint IDENTITY PRIMARY KEY,TableName sysname NOT NULL,ClientTenantId int NOT NULL,OutletId int NULL,
 RowJson nvarchar(max) NOT NULL,DeletedAtUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
CREATE INDEX IX_RecordDeletionHistory_Scope ON outlet_sync.RecordDeletionHistory(ClientTenantId,OutletId,TableName);
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON outlet_sync.RecordDeletionHistory');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON outlet_sync.RecordDeletionHistory AFTER INSERT');
END;
IF OBJECT_ID(N'outlet_sync.RecordRecoveryReceipts') IS NULL
BEGIN
CREATE TABLE outlet_sync.RecordRecoveryReceipts(
 Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,HubId nvarchar(120) NOT NULL,
 SourceHash nvarchar(64) NOT NULL,LegacySequence bigint NOT NULL,ReplicationSequence bigint NOT NULL,
 AppliedToHub bit NOT NULL,InsertedCountsJson nvarchar(max) NOT NULL,AdvancedCounters int NOT NULL,
 CompletedAtUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
CREATE INDEX IX_RecordRecoveryReceipts_Scope ON outlet_sync.RecordRecoveryReceipts(ClientTenantId,OutletId,CompletedAtUtc);
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON outlet_sync.RecordRecoveryReceipts');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON outlet_sync.RecordRecoveryReceipts AFTER INSERT');
END;
DECLARE @table sysname,@sql nvarchar(max),@tenant nvarchar(100),@outlet nvarchar(100);
DECLARE recovery_tables CURSOR LOCAL FAST_FORWARD FOR
 SELECT name FROM sys.tables WHERE schema_id=SCHEMA_ID('dbo') AND name IN (N'SharedExpenseApplications',N'OutletStockDispatches',N'OutletStockReceipts',N'JobsheetSeriesSettings',N'OutletBarcodeCounters',N'Categories',N'Products',N'ProductVariants',N'InventoryBalances',N'ProductSerialItems',N'ProductBatches',N'RetailInventoryAllocations',N'StockMovements',N'InventoryAuditLogs',N'InvoiceSeriesSettings',N'ShiftSessions',N'ShiftReconciliationLines',N'ShiftCashAuditLogs',N'Invoices',N'InvoiceItems',N'Payments',N'ParkedBills',N'ParkedBillItems',N'DiningTables',N'Menus',N'MenuCategories',N'MenuProducts',N'TableOrders',N'TableOrderItems',N'GoodsReceiptNotes',N'GoodsReceiptNoteLines',N'PurchaseOrders',N'PurchaseOrderLines',N'PurchaseReturns',N'PurchaseReturnLines',N'SupplierPayments',N'SupplierPaymentAllocations',N'OperatingExpenses',N'JobsheetSaveCommands',N'Jobsheets',N'JobsheetStatusHistory',N'JobsheetRepairItems',N'JobsheetDeliveries',N'JobsheetGatewayPayments',N'JobsheetReceivablePayments',N'ApprovalAuditLogs',N'FinancialSyncCommands',N'FinancialAccounts',N'FinancialOpeningBalances',N'FinancialJournals',N'FinancialJournalLines',N'FinancialOperations',N'FinancialTransfers',N'FinancialBudgets',N'BankReconciliations',N'BankStatementLines',N'PaymentAccountMappings',N'ReceivableAllocations',N'RecurringFinancialRules',N'CustomerRepairEstimates');
OPEN recovery_tables; FETCH NEXT FROM recovery_tables INTO @table;
WHILE @@FETCH_STATUS=0
BEGIN
 SET @tenant=CASE WHEN COL_LENGTH(N'dbo.'+@table,N'ClientTenantId') IS NOT NULL THEN N'd.ClientTenantId' ELSE N'TRY_CONVERT(int,SESSION_CONTEXT(N''ClientTenantId''))' END;
 SET @outlet=CASE WHEN COL_LENGTH(N'dbo.'+@table,N'OutletId') IS NOT NULL THEN N'd.OutletId' ELSE N'NULL' END;
 SET @sql=N'CREATE OR ALTER TRIGGER dbo.'+QUOTENAME(N'TR_RecoveryDelete_'+@table)+N' ON dbo.'+QUOTENAME(@table)+N' AFTER DELETE AS BEGIN SET NOCOUNT ON;
 INSERT outlet_sync.RecordDeletionHistory(TableName,ClientTenantId,OutletId,RowJson)
 SELECT N'''+@table+N''',COALESCE('+@tenant+N',0),'+@outlet+N',(SELECT d.* FOR JSON PATH,INCLUDE_NULL_VALUES,WITHOUT_ARRAY_WRAPPER) FROM deleted d; END';
 EXEC sys.sp_executesql @sql;
 FETCH NEXT FROM recovery_tables INTO @table;
END;
CLOSE recovery_tables; DEALLOCATE recovery_tables;");
 }
 /// <summary>
 /// Down always throws, so this migration cannot be reverted and the history table and triggers
 /// stay in place.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder){throw new NotSupportedException("Deletion history must be retained to prevent record resurrection.");}
}}
