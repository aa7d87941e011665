/*
 * Defines the fixed per-table contract for outlet synchronization: each known table's bare name,
 * the SQL (if any) that selects the rows in scope for a tenant and an outlet, its ownership and
 * its upload coverage. The static constructor checks the list once, before first use, for
 * duplicate names and for agreement between ownership and IsBootstrapped, so the two public
 * methods can rely on a consistent list. Get returns one contract by bare table name and fails for
 * any table not listed. ValidateDatabaseTables compares a schema's table names with the list and
 * fails when a dbo table is unlisted or a bootstrapped table is absent.
 */
namespace POS.Infrastructure;
public static class OutletSyncCatalog
{
    public static IReadOnlyList<OutletTableContract> Tables { get; } = Array.AsReadOnly<OutletTableContract>(
[new("SharedExpenseCorrections",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SharedExpenseReportRows","SELECT * FROM dbo.SharedExpenseReportRows WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY ExpenseSyncId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("SharedExpenseApplications","SELECT * FROM dbo.SharedExpenseApplications WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("GstProductRemapCommands",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("GstProductRemapApplications","SELECT * FROM dbo.GstProductRemapApplications WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.CatalogSnapshots),
new("OutletAuthorityHandovers",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("OutletAuthorityStates",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("OutletAuthorityEvents",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("OutletStockRoutes","SELECT * FROM dbo.OutletStockRoutes WHERE ClientTenantId=@ClientTenantId AND (SourceOutletId=@OutletId OR DestinationOutletId=@OutletId) ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("OutletStockDispatches","SELECT * FROM dbo.OutletStockDispatches WHERE ClientTenantId=@ClientTenantId AND (SourceOutletId=@OutletId OR DestinationOutletId=@OutletId) ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.StockTransferSnapshots),
new("OutletStockReceipts","SELECT * FROM dbo.OutletStockReceipts WHERE ClientTenantId=@ClientTenantId AND (SourceOutletId=@OutletId OR DestinationOutletId=@OutletId) ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.StockTransferSnapshots),
new("OutletEstimateDecisions",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("CustomOrderPublicSubmissions",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("CustomOrderBookingChannels","SELECT * FROM dbo.CustomOrderBookingChannels WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),

new ("BusinessProfiles","SELECT * FROM dbo.BusinessProfiles ORDER BY Code",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("FeatureDefinitions","SELECT * FROM dbo.FeatureDefinitions ORDER BY Code",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("SubscriptionPlans","SELECT * FROM dbo.SubscriptionPlans ORDER BY Code",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("SubscriptionCheckoutOrders",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SubscriptionPaymentNotifications",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new ("SubscriptionPlanFeatures","SELECT * FROM dbo.SubscriptionPlanFeatures ORDER BY PlanCode,FeatureCode",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("LocationCountries","SELECT * FROM dbo.LocationCountries ORDER BY Code",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("LocationStates","SELECT * FROM dbo.LocationStates ORDER BY Code",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("LocationCities","SELECT * FROM dbo.LocationCities ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("Permissions","SELECT * FROM dbo.Permissions ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("Roles","SELECT * FROM dbo.Roles ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("RolePermissions","SELECT * FROM dbo.RolePermissions ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("ApprovalRules","SELECT * FROM dbo.ApprovalRules ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("ProductVariantNames","SELECT * FROM dbo.ProductVariantNames ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("ClientTenants","SELECT * FROM dbo.ClientTenants WHERE Id=@ClientTenantId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("TenantSubscriptions","SELECT * FROM dbo.TenantSubscriptions WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("TenantSubscriptionAlerts","SELECT * FROM dbo.TenantSubscriptionAlerts WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("TenantSubscriptionEvents","SELECT * FROM dbo.TenantSubscriptionEvents WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("TenantFeatures","SELECT * FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId ORDER BY FeatureCode",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("TenantProvisioningSteps","SELECT * FROM dbo.TenantProvisioningSteps WHERE ClientTenantId=@ClientTenantId ORDER BY StepCode",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("LegalEntities","SELECT * FROM dbo.LegalEntities WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("TaxRegistrations","SELECT * FROM dbo.TaxRegistrations WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("Outlets","SELECT * FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND Id=@OutletId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("OutletTaxRegistrations","SELECT * FROM dbo.OutletTaxRegistrations WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("AuthUsers","SELECT * FROM dbo.AuthUsers WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("StaffUsers","SELECT * FROM dbo.StaffUsers WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("StaffUserOutlets","SELECT suo.* FROM dbo.StaffUserOutlets suo JOIN dbo.StaffUsers s ON s.Id=suo.StaffUserId WHERE s.ClientTenantId=@ClientTenantId AND suo.OutletId=@OutletId ORDER BY suo.Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("AppSettings","SELECT * FROM dbo.AppSettings ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("ProductUoms","SELECT * FROM dbo.ProductUoms WHERE ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("ProductCompatibilityGroups","SELECT * FROM dbo.ProductCompatibilityGroups WHERE ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("BarcodeLabelSettings","SELECT * FROM dbo.BarcodeLabelSettings WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("ReceiptTemplateSettings","SELECT * FROM dbo.ReceiptTemplateSettings WHERE ClientTenantId=@ClientTenantId AND (OutletId IS NULL OR OutletId=@OutletId) ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("JobsheetTemplateSettings","SELECT * FROM dbo.JobsheetTemplateSettings WHERE ClientTenantId=@ClientTenantId AND (OutletId IS NULL OR OutletId=@OutletId) ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("JobsheetSeriesSettings","SELECT * FROM dbo.JobsheetSeriesSettings WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.ShiftAndSeriesReplay),
new ("RepairFaultDefinitions","SELECT * FROM dbo.RepairFaultDefinitions WHERE ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("TaxRules","SELECT * FROM dbo.TaxRules WHERE ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("GstAmendments","SELECT * FROM dbo.GstAmendments WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("GstAmendmentOutletAcknowledgements","SELECT a.* FROM dbo.GstAmendmentOutletAcknowledgements a JOIN dbo.GstAmendments g ON g.Id=a.GstAmendmentId WHERE g.ClientTenantId=@ClientTenantId AND a.OutletId=@OutletId ORDER BY a.Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("GstCompliancePeriods","SELECT * FROM dbo.GstCompliancePeriods WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("GstReconciliationBatches","SELECT * FROM dbo.GstReconciliationBatches WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("GstReconciliationLines","SELECT l.* FROM dbo.GstReconciliationLines l JOIN dbo.GstReconciliationBatches b ON b.Id=l.GstReconciliationBatchId WHERE b.ClientTenantId=@ClientTenantId ORDER BY l.Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new ("Customers","SELECT * FROM dbo.Customers WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.MasterSnapshots),
new ("Suppliers","SELECT * FROM dbo.Suppliers WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.MasterSnapshots),
new ("OutletBarcodeCounters","SELECT * FROM dbo.OutletBarcodeCounters WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId",OutletTableOwnership.Primary,OutletUploadCoverage.CatalogSnapshots),
new ("Categories","SELECT * FROM dbo.Categories WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Mixed,OutletUploadCoverage.CatalogSnapshots),
new ("Products","SELECT * FROM dbo.Products p WHERE ClientTenantId=@ClientTenantId AND (OutletId=@OutletId OR (OutletId IS NULL AND EXISTS(SELECT 1 FROM dbo.Categories c WHERE c.Id=p.CategoryId AND c.OutletId=@OutletId))) ORDER BY Id",OutletTableOwnership.Mixed,OutletUploadCoverage.CatalogSnapshots),
new ("ProductVariants","SELECT * FROM dbo.ProductVariants v WHERE ClientTenantId=@ClientTenantId AND (OutletId=@OutletId OR (OutletId IS NULL AND EXISTS(SELECT 1 FROM dbo.Products p JOIN dbo.Categories c ON c.Id=p.CategoryId WHERE p.Id=v.ProductId AND c.OutletId=@OutletId))) ORDER BY Id",OutletTableOwnership.Mixed,OutletUploadCoverage.CatalogSnapshots),
new("InventoryBalances","SELECT * FROM dbo.InventoryBalances WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingEffectsOnly),
new("ProductSerialItems","SELECT * FROM dbo.ProductSerialItems WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingEffectsOnly),
new("ProductBatches","SELECT * FROM dbo.ProductBatches WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingEffectsOnly),
new("RetailInventoryAllocations","SELECT ria.* FROM dbo.RetailInventoryAllocations ria JOIN dbo.InvoiceItems ii ON ii.Id=ria.InvoiceItemId JOIN dbo.Invoices i ON i.Id=ii.InvoiceId WHERE ria.ClientTenantId=@ClientTenantId AND i.OutletId=@OutletId ORDER BY ria.Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingEffectsOnly),
new("StockMovements","SELECT * FROM dbo.StockMovements WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingEffectsOnly),
new("InventoryAuditLogs","SELECT ial.* FROM dbo.InventoryAuditLogs ial JOIN dbo.Products p ON p.Id=ial.ProductId JOIN dbo.Categories c ON c.Id=p.CategoryId WHERE ial.ClientTenantId=@ClientTenantId AND c.OutletId=@OutletId ORDER BY ial.Id",OutletTableOwnership.Primary,OutletUploadCoverage.CatalogSnapshots),
new ("InvoiceSeriesSettings","SELECT * FROM dbo.InvoiceSeriesSettings WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId",OutletTableOwnership.Primary,OutletUploadCoverage.ShiftAndSeriesReplay),
new("OutletShiftTemplates","SELECT * FROM dbo.OutletShiftTemplates WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("EmployeeShiftAssignments","SELECT * FROM dbo.EmployeeShiftAssignments WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("EmployeeShiftAssignmentAuditLogs","SELECT * FROM dbo.EmployeeShiftAssignmentAuditLogs WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("ShiftSessions","SELECT * FROM dbo.ShiftSessions WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.ShiftAndSeriesReplay),
new("ShiftReconciliationLines","SELECT * FROM dbo.ShiftReconciliationLines WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.ShiftAndSeriesReplay),
new("ShiftCashAuditLogs","SELECT * FROM dbo.ShiftCashAuditLogs WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.ShiftAndSeriesReplay),
new ("Invoices","SELECT * FROM dbo.Invoices WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingTransactions),
new ("InvoiceItems","SELECT ii.* FROM dbo.InvoiceItems ii JOIN dbo.Invoices i ON i.Id=ii.InvoiceId WHERE i.ClientTenantId=@ClientTenantId AND i.OutletId=@OutletId ORDER BY ii.Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingTransactions),
new ("Payments","SELECT p.* FROM dbo.Payments p JOIN dbo.Invoices i ON i.Id=p.InvoiceId WHERE i.ClientTenantId=@ClientTenantId AND i.OutletId=@OutletId ORDER BY p.Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingTransactions),
new ("ParkedBills","SELECT * FROM dbo.ParkedBills WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingTransactions),
new ("ParkedBillItems","SELECT pbi.* FROM dbo.ParkedBillItems pbi JOIN dbo.ParkedBills pb ON pb.Id=pbi.ParkedBillId WHERE pb.ClientTenantId=@ClientTenantId AND pb.OutletId=@OutletId ORDER BY pbi.Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingTransactions),
new ("DiningTables","SELECT * FROM dbo.DiningTables WHERE OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.CatalogSnapshots),
new ("Menus","SELECT * FROM dbo.Menus WHERE OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.CatalogSnapshots),
new ("MenuCategories","SELECT mc.* FROM dbo.MenuCategories mc JOIN dbo.Menus m ON m.Id=mc.MenuId WHERE m.OutletId=@OutletId ORDER BY mc.Id",OutletTableOwnership.Primary,OutletUploadCoverage.CatalogSnapshots),
new ("MenuProducts","SELECT mp.* FROM dbo.MenuProducts mp JOIN dbo.Menus m ON m.Id=mp.MenuId WHERE m.OutletId=@OutletId ORDER BY mp.Id",OutletTableOwnership.Primary,OutletUploadCoverage.CatalogSnapshots),
new ("TableOrders","SELECT t.* FROM dbo.TableOrders t JOIN dbo.DiningTables d ON d.Id=t.DiningTableId WHERE d.OutletId=@OutletId ORDER BY t.Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingTransactions),
new ("TableOrderItems","SELECT ti.* FROM dbo.TableOrderItems ti JOIN dbo.TableOrders t ON t.Id=ti.TableOrderId JOIN dbo.DiningTables d ON d.Id=t.DiningTableId WHERE d.OutletId=@OutletId ORDER BY ti.Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingTransactions),
new("DiscountCoupons","SELECT * FROM dbo.DiscountCoupons WHERE ClientTenantId=@ClientTenantId AND (OutletId IS NULL OR OutletId=@OutletId) ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.BillingEffectsOnly),
new("GoodsReceiptNotes","SELECT * FROM dbo.GoodsReceiptNotes WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.GoodsReceiptSnapshots),
new("GoodsReceiptNoteLines","SELECT l.* FROM dbo.GoodsReceiptNoteLines l JOIN dbo.GoodsReceiptNotes h ON h.Id=l.GoodsReceiptNoteId WHERE h.ClientTenantId=@ClientTenantId AND h.OutletId=@OutletId ORDER BY l.Id",OutletTableOwnership.Primary,OutletUploadCoverage.GoodsReceiptSnapshots),
new("PurchaseOrders","SELECT * FROM dbo.PurchaseOrders WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.PurchaseOrderSnapshots),
new("PurchaseOrderLines","SELECT l.* FROM dbo.PurchaseOrderLines l JOIN dbo.PurchaseOrders h ON h.Id=l.PurchaseOrderId WHERE h.ClientTenantId=@ClientTenantId AND h.OutletId=@OutletId ORDER BY l.Id",OutletTableOwnership.Primary,OutletUploadCoverage.PurchaseOrderSnapshots),
new("PurchaseReturns","SELECT * FROM dbo.PurchaseReturns WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.PurchaseReturnSnapshots),
new("PurchaseReturnLines","SELECT l.* FROM dbo.PurchaseReturnLines l JOIN dbo.PurchaseReturns h ON h.Id=l.PurchaseReturnId WHERE h.ClientTenantId=@ClientTenantId AND h.OutletId=@OutletId ORDER BY l.Id",OutletTableOwnership.Primary,OutletUploadCoverage.PurchaseReturnSnapshots),
new("SupplierPayments","SELECT * FROM dbo.SupplierPayments WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("SupplierPaymentAllocations","SELECT a.* FROM dbo.SupplierPaymentAllocations a JOIN dbo.SupplierPayments p ON p.Id=a.SupplierPaymentId WHERE p.ClientTenantId=@ClientTenantId AND p.OutletId=@OutletId ORDER BY a.Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("OperatingExpenses","SELECT * FROM dbo.OperatingExpenses WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("JobsheetSaveCommands","SELECT * FROM dbo.JobsheetSaveCommands WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY OperationId",OutletTableOwnership.Primary,OutletUploadCoverage.JobsheetSnapshots),
new("Jobsheets","SELECT * FROM dbo.Jobsheets WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.JobsheetSnapshots),
new("JobsheetStatusHistory","SELECT h.* FROM dbo.JobsheetStatusHistory h JOIN dbo.Jobsheets j ON j.Id=h.JobsheetId WHERE j.ClientTenantId=@ClientTenantId AND j.OutletId=@OutletId ORDER BY h.Id",OutletTableOwnership.Primary,OutletUploadCoverage.JobsheetSnapshots),
new("JobsheetRepairItems","SELECT * FROM dbo.JobsheetRepairItems WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.JobsheetSnapshots),
new("JobsheetDeliveries","SELECT * FROM dbo.JobsheetDeliveries WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.JobsheetSnapshots),
new("JobsheetGatewayPayments","SELECT * FROM dbo.JobsheetGatewayPayments WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.GatewaySnapshots),
new("JobsheetReceivablePayments","SELECT * FROM dbo.JobsheetReceivablePayments WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.JobsheetSnapshots),
new("ApprovalAuditLogs","SELECT * FROM dbo.ApprovalAuditLogs WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("FinancialSyncCommands","SELECT * FROM dbo.FinancialSyncCommands WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY OperationId",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("FinancialAccounts","SELECT * FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND (OutletId IS NULL OR OutletId=@OutletId) ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("OutletPeriodCloseParticipants",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("OutletPeriodCloseFences",null,OutletTableOwnership.LocalOnly,OutletUploadCoverage.NotApplicable),
new("AccountingPeriods","SELECT * FROM dbo.AccountingPeriods WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("FinancialOpeningBalances","SELECT b.* FROM dbo.FinancialOpeningBalances b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId=@ClientTenantId AND (a.OutletId IS NULL OR a.OutletId=@OutletId) ORDER BY b.Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("FinancialJournals","SELECT * FROM dbo.FinancialJournals WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingEffectsOnly),
new("FinancialJournalLines","SELECT l.* FROM dbo.FinancialJournalLines l JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId WHERE j.ClientTenantId=@ClientTenantId AND j.OutletId=@OutletId ORDER BY l.Id",OutletTableOwnership.Primary,OutletUploadCoverage.BillingEffectsOnly),
new("FinancialOperations","SELECT * FROM dbo.FinancialOperations WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("FinancialTransfers","SELECT t.* FROM dbo.FinancialTransfers t JOIN dbo.FinancialAccounts fa ON fa.Id=t.FromAccountId JOIN dbo.FinancialAccounts ta ON ta.Id=t.ToAccountId WHERE t.ClientTenantId=@ClientTenantId AND (fa.OutletId IS NULL OR fa.OutletId=@OutletId) AND (ta.OutletId IS NULL OR ta.OutletId=@OutletId) ORDER BY t.Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("FinancialApprovalThresholds","SELECT * FROM dbo.FinancialApprovalThresholds WHERE ClientTenantId=@ClientTenantId AND (OutletId=@OutletId OR OutletId IS NULL) ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("FinancialBudgets","SELECT * FROM dbo.FinancialBudgets WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("FinancialAuditExports",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("BankReconciliations","SELECT b.* FROM dbo.BankReconciliations b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId=@ClientTenantId AND (a.OutletId IS NULL OR a.OutletId=@OutletId) ORDER BY b.Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("BankStatementLines","SELECT b.* FROM dbo.BankStatementLines b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId=@ClientTenantId AND (a.OutletId IS NULL OR a.OutletId=@OutletId) ORDER BY b.Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("PaymentAccountMappings","SELECT * FROM dbo.PaymentAccountMappings WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("ReceivableAllocations","SELECT * FROM dbo.ReceivableAllocations WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("RecurringFinancialRules","SELECT * FROM dbo.RecurringFinancialRules WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Primary,OutletUploadCoverage.FinancialSnapshots),
new("PrintRoutes","SELECT * FROM dbo.PrintRoutes WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("PrintRetentionSettings","SELECT * FROM dbo.PrintRetentionSettings WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("AccountantIntegrations",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("ApprovalOtpRequests",null,OutletTableOwnership.HostPrivate,OutletUploadCoverage.NotApplicable),
new("AuthSessions",null,OutletTableOwnership.HostPrivate,OutletUploadCoverage.NotApplicable),
new("DemoRequestActivities",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("DemoRequests",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("OutletCloudSyncOperations",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("OutletHubRegistrations",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("OutletHubSchemaUpgradeJournal",null,OutletTableOwnership.LocalOnly,OutletUploadCoverage.NotApplicable),
new("OutletGatewayEvidence",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("PaymentOrders",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("PaymentProviderConnections",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("PaymentProviderOutlets",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("PaymentWebhookEvents",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("PrintBridgeStatuses",null,OutletTableOwnership.HostPrivate,OutletUploadCoverage.NotApplicable),
new("PrintJobs",null,OutletTableOwnership.HostPrivate,OutletUploadCoverage.NotApplicable),
new("OutletHubConfiguration",null,OutletTableOwnership.LocalOnly,OutletUploadCoverage.NotApplicable),
new("OutletHubDataModeAudit",null,OutletTableOwnership.LocalOnly,OutletUploadCoverage.NotApplicable),
new("OutletHubDevices",null,OutletTableOwnership.LocalOnly,OutletUploadCoverage.NotApplicable),
new("OutletSyncInbox",null,OutletTableOwnership.LocalOnly,OutletUploadCoverage.NotApplicable),
new("OutletSyncOutbox",null,OutletTableOwnership.LocalOnly,OutletUploadCoverage.NotApplicable),
new("GstAmendmentEvidence","SELECT e.* FROM dbo.GstAmendmentEvidence e JOIN dbo.GstAmendments a ON a.Id=e.GstAmendmentId WHERE a.ClientTenantId=@ClientTenantId ORDER BY e.GstAmendmentId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("GstAmendmentAlerts","SELECT * FROM dbo.GstAmendmentAlerts WHERE ClientTenantId=@ClientTenantId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("CustomerPortalSettings","SELECT * FROM dbo.CustomerPortalSettings WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY ClientTenantId,OutletId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("CustomerRepairEstimates","SELECT e.* FROM dbo.CustomerRepairEstimates e JOIN dbo.Jobsheets j ON j.Id=e.JobsheetId WHERE e.ClientTenantId=@ClientTenantId AND j.ClientTenantId=@ClientTenantId AND j.OutletId=@OutletId ORDER BY e.Id",OutletTableOwnership.Primary,OutletUploadCoverage.JobsheetSnapshots),
new("CustomerShortLinks","SELECT * FROM dbo.CustomerShortLinks WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY Id",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("ClientSmsSettings","SELECT * FROM dbo.ClientSmsSettings WHERE ClientTenantId=@ClientTenantId ORDER BY ClientTenantId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("OutletSmsSettings","SELECT * FROM dbo.OutletSmsSettings WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId ORDER BY OutletId",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("SmsPreferences","SELECT * FROM dbo.SmsPreferences WHERE ClientTenantId=@ClientTenantId AND OutletId IN (0,@OutletId) ORDER BY ClientTenantId,OutletId,TemplateCode",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("SmsEventModules","SELECT * FROM dbo.SmsEventModules ORDER BY TemplateCode",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("SmsModuleGrants","SELECT * FROM dbo.SmsModuleGrants WHERE ClientTenantId=@ClientTenantId ORDER BY ClientTenantId,ModuleCode",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("SmsTemplateRegistrations","SELECT * FROM dbo.SmsTemplateRegistrations ORDER BY Code",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("SmsPlanLimits","SELECT * FROM dbo.SmsPlanLimits ORDER BY PlanCode",OutletTableOwnership.Cloud,OutletUploadCoverage.NotApplicable),
new("CustomerLinkChallenges",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsAudit",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsReminderPolicies",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsClientBudgets",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsDeliveryReceipts",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsMonthlyUsageArchive",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsOtpChallenges",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsOutbox",null,OutletTableOwnership.HostPrivate,OutletUploadCoverage.NotApplicable),
new("SmsProviderConnection",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsProviderCooldown",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsProviderRoutes",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsQueueMaintenance",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable),
new("SmsUsageReservations",null,OutletTableOwnership.CloudOnly,OutletUploadCoverage.NotApplicable)]);
    /// <summary>
    /// Runs once, after the Tables initializer has built the list and before any member of the
    /// class is first used, so both checks always see the complete list. If either check throws,
    /// the runtime wraps the InvalidOperationException in a TypeInitializationException, and every
    /// later touch of the type in that process fails the same way. A bad edit to the list therefore
    /// stops Tables, Get and ValidateDatabaseTables alike at first use, instead of surfacing later
    /// as a wrong lookup or a silently skipped table.
    /// </summary>
    static OutletSyncCatalog()
    {
        // Groups names with a case-insensitive comparer; GroupBy never yields an empty group, so
        // Count()!=1 fires only when two or more entries share a name. Adding "invoices" beside
        // "Invoices" throws here. This check is also what lets Get use SingleOrDefault without
        // ever meeting two matches, and it keeps the dbo.{Name} set built in
        // ValidateDatabaseTables one-to-one with the entries, so no table can carry two
        // conflicting ownerships or queries.
        if (Tables.GroupBy(x=>x.Name,StringComparer.OrdinalIgnoreCase).Any(x=>x.Count()!=1))
            throw new InvalidOperationException("Duplicate synchronization table contracts.");
        // The is-pattern binds tighter than ==, so this compares IsBootstrapped with whether the
        // ownership is CloudOnly, LocalOnly or HostPrivate, and throws wherever the two are equal.
        // The rule kept is: those three ownerships must not be bootstrapped, and every other
        // ownership (Cloud, Primary and Mixed in this list) must be. For example, a HostPrivate
        // entry such as PrintJobs reporting IsBootstrapped true, or a Cloud entry such as Roles
        // reporting false, would stop the type from loading.
        if (Tables.Any(x=>x.IsBootstrapped==x.Ownership is OutletTableOwnership.CloudOnly or OutletTableOwnership.LocalOnly or OutletTableOwnership.HostPrivate))
            throw new InvalidOperationException("Table ownership and bootstrap direction disagree.");
    }
    /// <summary>
    /// Matches the bare table name, without any schema prefix and ignoring case, so Get("invoices")
    /// returns the Invoices contract while Get("dbo.Invoices") throws. SingleOrDefault can only
    /// find one match, because the static constructor has already rejected duplicate names. An
    /// unknown name ends in the InvalidOperationException below, and so does a null name, since
    /// string.Equals then compares every listed name with null and none match. The message states
    /// what a new table's entry must provide: scope, ownership and upload policy.
    /// </summary>
    public static OutletTableContract Get(string name)
        => Tables.SingleOrDefault(x=>string.Equals(x.Name,name,StringComparison.OrdinalIgnoreCase))
           ?? throw new InvalidOperationException($"Table '{name}' has no synchronization contract. Add an explicit tenant/outlet scope, ownership and upload policy before releasing its migration.");

    /// <summary>
    /// Takes every table name in a schema, written as schema.table, and checks coverage in both
    /// directions: each remaining dbo table must have a contract, and each bootstrapped contract
    /// must exist as a dbo table. CloudOnly, LocalOnly and HostPrivate contracts count as
    /// classified but may be absent without error. The input is read once, into a set; a null
    /// sequence fails inside LINQ's Where with ArgumentNullException, and a null element fails on
    /// its Equals call. The method returns nothing and signals failure only by throwing.
    /// </summary>
    public static void ValidateDatabaseTables(IEnumerable<string> schemaQualifiedNames)
    {
        // Drops names that need no contract: the EF Core migrations history table, everything
        // under the outlet and cloud_sync schemas, and six named outlet_sync tables. The first
        // three tests ignore case, while the six outlet_sync names are constant patterns compared
        // by exact ordinal equality. Any other non-dbo name survives and, because the catalog set
        // below holds only dbo names, always ends up among the unclassified tables; sales.Foo or
        // outlet_sync.Other would both be reported. The HashSet also collapses names that differ
        // only by case.
        var database=schemaQualifiedNames.Where(x=>!x.Equals("dbo.__EFMigrationsHistory",StringComparison.OrdinalIgnoreCase)
            && !x.StartsWith("outlet.",StringComparison.OrdinalIgnoreCase)
            && !x.StartsWith("cloud_sync.",StringComparison.OrdinalIgnoreCase)
            && x is not("outlet_sync.State" or "outlet_sync.Journal" or "outlet_sync.Receipts"
                or "outlet_sync.ReconciliationState" or "outlet_sync.RecordDeletionHistory"
                or "outlet_sync.RecordRecoveryReceipts")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Holds every contract, bootstrapped or not, each prefixed with dbo. because the list
        // stores bare names. This is the set a database table has to appear in to count as
        // classified, so a CloudOnly or LocalOnly table that does exist in the schema passes here
        // even though it is never selected by a query. The set ignores case, matching the database
        // set it is compared with.
        var catalog=Tables.Select(x=>$"dbo.{x.Name}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Database tables that have no contract of any kind; despite the variable name, these are
        // reported under Unclassified tables. With dbo.Invoices and dbo.NewLedger in the schema
        // and only Invoices listed, this yields [dbo.NewLedger]. Except uses the same
        // case-insensitive comparer, so dbo.INVOICES would still match the Invoices entry. Sorting
        // gives the same message order for the same set of names, which keeps repeated failures
        // easy to compare.
        var missing=database.Except(catalog,StringComparer.OrdinalIgnoreCase).OrderBy(x=>x).ToArray();
        // Bootstrapped contracts whose dbo table is absent from the schema, reported under Missing
        // synchronized tables. If the schema lacks dbo.Payments, this holds dbo.Payments, while a
        // missing dbo.PrintJobs is ignored because that HostPrivate entry is not bootstrapped. An
        // empty input therefore puts every bootstrapped contract here, and the check fails. Except
        // also removes duplicates, though the static constructor already keeps names unique.
        var extra=Tables.Where(x=>x.IsBootstrapped).Select(x=>$"dbo.{x.Name}").Except(database,StringComparer.OrdinalIgnoreCase).OrderBy(x=>x).ToArray();
        // Fails only when at least one of the two lists is non-empty, and reports both lists in
        // one message, so a single run shows every unclassified table and every absent
        // synchronized table together. When the schema and the list agree, the method simply
        // returns. An empty list in the message appears as nothing after its label.
        if(missing.Length!=0||extra.Length!=0)
            throw new InvalidOperationException(
                $"Outlet sync schema coverage failed. Unclassified tables: {string.Join(", ",missing)}. Missing synchronized tables: {string.Join(", ",extra)}. Every migration must update OutletSyncCatalog and its tests.");
    }
}
