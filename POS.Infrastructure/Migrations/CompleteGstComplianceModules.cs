/*
 * Turns tax rules into versioned records with an effective window and a change reason, and stamps
 * each invoice item with the rule Id, version and name it was taxed under. Invoices gain
 * e-invoice, e-way bill and GST cancellation columns, and existing rows get empty or fallback
 * defaults. New tables hold return-filing periods, whose status is limited to Open, Locked or
 * Filed, and imported portal reconciliation batches, whose lines are deleted with their batch. The
 * read procedure seeds two default rules for a tenant that has none. It counts a rule's products
 * by matching tax and cess rates, not by rule Id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to PosDbContext, and the Migration id is the key EF
/// Core sorts by and records in its history table, so it runs once and after every migration with a
/// smaller id.
/// </summary>
[DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260906190000_CompleteGstComplianceModules")]
public sealed class CompleteGstComplianceModules : Migration
{
    /// <summary>
    /// Up runs as one batch. The old (ClientTenantId, Name) unique index is dropped before the
    /// (ClientTenantId, Name, Version) one is made, so each edit can insert a new version row under
    /// the same name. Indexes on newly added columns go through EXEC so they compile only after the
    /// columns exist. The Irn index is filtered to non-empty values, so many invoices can keep the
    /// empty default. Editing rule 7 at version 2 with a later EffectiveFrom deactivates row 7,
    /// ends it the day before, and inserts version 3 under row 7's tenant. A new name starts at
    /// that name's highest version plus one.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
// All DDL is guarded by existence checks, so rerunning the script on a partly upgraded database
// adds only what is missing and does not fail on objects that already exist.
migrationBuilder.Sql(@"IF COL_LENGTH('dbo.TaxRules','Version') IS NULL ALTER TABLE dbo.TaxRules ADD Version int NOT NULL CONSTRAINT DF_TaxRules_Version DEFAULT(1);
IF COL_LENGTH('dbo.TaxRules','EffectiveFrom') IS NULL ALTER TABLE dbo.TaxRules ADD EffectiveFrom date NOT NULL CONSTRAINT DF_TaxRules_EffectiveFrom DEFAULT('20170701');
IF COL_LENGTH('dbo.TaxRules','EffectiveTo') IS NULL ALTER TABLE dbo.TaxRules ADD EffectiveTo date NULL;
IF COL_LENGTH('dbo.TaxRules','ChangeReason') IS NULL ALTER TABLE dbo.TaxRules ADD ChangeReason nvarchar(500) NOT NULL CONSTRAINT DF_TaxRules_ChangeReason DEFAULT('Initial rule');
IF EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.TaxRules') AND name='UX_TaxRules_ClientTenantId_Name') DROP INDEX UX_TaxRules_ClientTenantId_Name ON dbo.TaxRules;
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.TaxRules') AND name='UX_TaxRules_TenantNameVersion') EXEC(N'CREATE UNIQUE INDEX UX_TaxRules_TenantNameVersion ON dbo.TaxRules(ClientTenantId,Name,Version)');
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.TaxRules') AND name='IX_TaxRules_EffectiveWindow') EXEC(N'CREATE INDEX IX_TaxRules_EffectiveWindow ON dbo.TaxRules(ClientTenantId,EffectiveFrom,EffectiveTo,IsActive)');

IF COL_LENGTH('dbo.InvoiceItems','TaxRuleId') IS NULL ALTER TABLE dbo.InvoiceItems ADD TaxRuleId int NULL;
IF COL_LENGTH('dbo.InvoiceItems','TaxRuleVersion') IS NULL ALTER TABLE dbo.InvoiceItems ADD TaxRuleVersion int NOT NULL CONSTRAINT DF_InvoiceItems_TaxRuleVersion DEFAULT(0);
IF COL_LENGTH('dbo.InvoiceItems','TaxRuleName') IS NULL ALTER TABLE dbo.InvoiceItems ADD TaxRuleName nvarchar(80) NOT NULL CONSTRAINT DF_InvoiceItems_TaxRuleName DEFAULT('Legacy / manual GST treatment');
IF COL_LENGTH('dbo.Invoices','Irn') IS NULL ALTER TABLE dbo.Invoices ADD Irn nvarchar(80) NOT NULL CONSTRAINT DF_Invoices_Irn DEFAULT('');
IF COL_LENGTH('dbo.Invoices','GstAcknowledgementNumber') IS NULL ALTER TABLE dbo.Invoices ADD GstAcknowledgementNumber nvarchar(40) NOT NULL CONSTRAINT DF_Invoices_GstAck DEFAULT('');
IF COL_LENGTH('dbo.Invoices','GstAcknowledgementDate') IS NULL ALTER TABLE dbo.Invoices ADD GstAcknowledgementDate datetime2 NULL;
IF COL_LENGTH('dbo.Invoices','SignedQrPayload') IS NULL ALTER TABLE dbo.Invoices ADD SignedQrPayload nvarchar(max) NOT NULL CONSTRAINT DF_Invoices_SignedQr DEFAULT('');
IF COL_LENGTH('dbo.Invoices','EWayBillNumber') IS NULL ALTER TABLE dbo.Invoices ADD EWayBillNumber nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_EWayBill DEFAULT('');
IF COL_LENGTH('dbo.Invoices','EWayBillValidUntil') IS NULL ALTER TABLE dbo.Invoices ADD EWayBillValidUntil datetime2 NULL;
IF COL_LENGTH('dbo.Invoices','TransporterId') IS NULL ALTER TABLE dbo.Invoices ADD TransporterId nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_Transporter DEFAULT('');
IF COL_LENGTH('dbo.Invoices','GstCancellationStatus') IS NULL ALTER TABLE dbo.Invoices ADD GstCancellationStatus nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_GstCancelStatus DEFAULT('');
IF COL_LENGTH('dbo.Invoices','GstCancellationReason') IS NULL ALTER TABLE dbo.Invoices ADD GstCancellationReason nvarchar(500) NOT NULL CONSTRAINT DF_Invoices_GstCancelReason DEFAULT('');
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.Invoices') AND name='UX_Invoices_TenantIrn') EXEC(N'CREATE UNIQUE INDEX UX_Invoices_TenantIrn ON dbo.Invoices(ClientTenantId,Irn) WHERE Irn<>''''');

IF OBJECT_ID('dbo.GstCompliancePeriods','U') IS NULL CREATE TABLE dbo.GstCompliancePeriods(
 Id int IDENTITY CONSTRAINT PK_GstCompliancePeriods PRIMARY KEY,ClientTenantId int NOT NULL,FromDate date NOT NULL,ToDate date NOT NULL,ReturnType nvarchar(20) NOT NULL,Status nvarchar(20) NOT NULL,
 LockedAt datetime2 NULL,LockedBy nvarchar(150) NOT NULL CONSTRAINT DF_GstPeriods_LockedBy DEFAULT(''),FiledAt datetime2 NULL,FilingReference nvarchar(100) NOT NULL CONSTRAINT DF_GstPeriods_Reference DEFAULT(''),
 AcknowledgementNumber nvarchar(100) NOT NULL CONSTRAINT DF_GstPeriods_Ack DEFAULT(''),CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,
 CONSTRAINT CK_GstPeriods_Dates CHECK(ToDate>=FromDate),CONSTRAINT CK_GstPeriods_Status CHECK(Status IN('Open','Locked','Filed')),
 CONSTRAINT UX_GstPeriods UNIQUE(ClientTenantId,ReturnType,FromDate,ToDate));

IF OBJECT_ID('dbo.GstReconciliationBatches','U') IS NULL CREATE TABLE dbo.GstReconciliationBatches(
 Id bigint IDENTITY CONSTRAINT PK_GstReconciliationBatches PRIMARY KEY,ClientTenantId int NOT NULL,ReturnPeriod nvarchar(6) NOT NULL,SourceFileName nvarchar(260) NOT NULL,SourceSha256 nvarchar(64) NOT NULL,
 PortalDocumentCount int NOT NULL,MatchedCount int NOT NULL,DifferenceCount int NOT NULL,MissingCount int NOT NULL,PortalItcAmount decimal(18,2) NOT NULL,MatchedItcAmount decimal(18,2) NOT NULL,
 Status nvarchar(30) NOT NULL,ImportedBy nvarchar(150) NOT NULL,ImportedAt datetime2 NOT NULL,CONSTRAINT UX_GstReconBatch UNIQUE(ClientTenantId,ReturnPeriod,SourceSha256));
IF OBJECT_ID('dbo.GstReconciliationLines','U') IS NULL CREATE TABLE dbo.GstReconciliationLines(
 Id bigint IDENTITY CONSTRAINT PK_GstReconciliationLines PRIMARY KEY,GstReconciliationBatchId bigint NOT NULL,GoodsReceiptNoteId int NULL,SupplierGstin nvarchar(15) NOT NULL,SupplierInvoiceNumber nvarchar(60) NOT NULL,
 SupplierInvoiceDate datetime2 NULL,PortalTaxableAmount decimal(18,2) NOT NULL,PortalTaxAmount decimal(18,2) NOT NULL,PortalCgstAmount decimal(18,2) NOT NULL,PortalSgstAmount decimal(18,2) NOT NULL,PortalIgstAmount decimal(18,2) NOT NULL,PortalCessAmount decimal(18,2) NOT NULL,
 BooksTaxableAmount decimal(18,2) NOT NULL,BooksTaxAmount decimal(18,2) NOT NULL,MatchStatus nvarchar(20) NOT NULL,ResolutionStatus nvarchar(20) NOT NULL,ResolutionNote nvarchar(500) NOT NULL,
 CONSTRAINT FK_GstReconLines_Batch FOREIGN KEY(GstReconciliationBatchId) REFERENCES dbo.GstReconciliationBatches(Id) ON DELETE CASCADE);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.GstReconciliationLines') AND name='IX_GstReconLine_Document') CREATE INDEX IX_GstReconLine_Document ON dbo.GstReconciliationLines(GstReconciliationBatchId,SupplierGstin,SupplierInvoiceNumber);

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetTaxRules @ClientTenantId int=NULL AS
BEGIN SET NOCOUNT ON;
 IF @ClientTenantId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.TaxRules WHERE ClientTenantId=@ClientTenantId) INSERT dbo.TaxRules(ClientTenantId,Name,GstType,GstPercent,CessPercent,IsDefault,IsActive,Version,EffectiveFrom,ChangeReason) VALUES(@ClientTenantId,N''GST 5% Food'',N''CGST + SGST'',5,0,1,1,1,''20170701'',N''System default''),(@ClientTenantId,N''GST 0% Exempt'',N''Exempt'',0,0,0,1,1,''20170701'',N''System default'');
 SELECT r.Id,r.Name,r.GstType,r.GstPercent,r.CessPercent,r.Version,r.EffectiveFrom,r.EffectiveTo,r.ChangeReason,r.IsDefault,r.IsActive,
  (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=r.ClientTenantId AND p.TaxRate=r.GstPercent AND p.CessRate=r.CessPercent) ProductCount,r.UpdatedAt
 FROM dbo.TaxRules r WHERE @ClientTenantId IS NULL OR r.ClientTenantId=@ClientTenantId ORDER BY r.Name,r.Version DESC;
END');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertTaxRule @Id int=0,@Name nvarchar(80),@GstType nvarchar(30),@GstPercent decimal(9,2),@CessPercent decimal(9,2),@EffectiveFrom date,@EffectiveTo date=NULL,@ChangeReason nvarchar(500)=N'''',@IsDefault bit,@IsActive bit,@ClientTenantId int=NULL AS
BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;BEGIN TRAN;
 IF NULLIF(LTRIM(RTRIM(@Name)),N'''') IS NULL THROW 51020,''Tax rule name is required.'',1;
 IF @GstPercent<0 OR @GstPercent>100 OR @CessPercent<0 OR @CessPercent>100 THROW 51023,''GST and cess rates must be between 0 and 100.'',1;
 IF @EffectiveTo<@EffectiveFrom THROW 51024,''Tax rule effective dates are invalid.'',1;
 DECLARE @Version int=1;
 IF @Id>0 BEGIN
  DECLARE @OldName nvarchar(80),@OldVersion int,@OldTenantId int; SELECT @OldName=Name,@OldVersion=Version,@OldTenantId=ClientTenantId FROM dbo.TaxRules WHERE Id=@Id AND (@ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId);
  IF @OldName IS NULL THROW 51025,''Tax rule was not found.'',1; IF NULLIF(LTRIM(RTRIM(@ChangeReason)),N'''') IS NULL THROW 51026,''A change reason is required for a new tax-rule version.'',1;
  UPDATE dbo.TaxRules SET IsActive=0,IsDefault=0,EffectiveTo=CASE WHEN @EffectiveFrom>EffectiveFrom THEN DATEADD(day,-1,@EffectiveFrom) ELSE EffectiveTo END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;
  SET @Version=@OldVersion+1; SET @ClientTenantId=@OldTenantId;
 END ELSE SELECT @Version=COALESCE(MAX(Version),0)+1 FROM dbo.TaxRules WHERE ISNULL(ClientTenantId,-1)=ISNULL(@ClientTenantId,-1) AND Name=LTRIM(RTRIM(@Name));
 IF @IsDefault=1 UPDATE dbo.TaxRules SET IsDefault=0,UpdatedAt=SYSUTCDATETIME() WHERE ISNULL(ClientTenantId,-1)=ISNULL(@ClientTenantId,-1);
 INSERT dbo.TaxRules(ClientTenantId,Name,GstType,GstPercent,CessPercent,Version,EffectiveFrom,EffectiveTo,ChangeReason,IsDefault,IsActive,CreatedAt,UpdatedAt)
 VALUES(@ClientTenantId,LTRIM(RTRIM(@Name)),@GstType,@GstPercent,@CessPercent,@Version,@EffectiveFrom,@EffectiveTo,LTRIM(RTRIM(@ChangeReason)),@IsDefault,@IsActive,SYSUTCDATETIME(),SYSUTCDATETIME()); SET @Id=SCOPE_IDENTITY(); COMMIT;
 SELECT Id,Name,GstType,GstPercent,CessPercent,Version,EffectiveFrom,EffectiveTo,ChangeReason,IsDefault,IsActive,0 ProductCount,UpdatedAt FROM dbo.TaxRules WHERE Id=@Id;
END');", suppressTransaction: false);
    }
    /// <summary>
    /// Rolling back this migration leaves the schema exactly as Up left it.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}
