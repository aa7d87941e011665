/*
 * Creates the database side of a GST amendment workflow: four tables for amendments, per-outlet
 * acknowledgements, one evidence file per amendment and deduplicated alerts, plus five stored
 * procedures that drive them. An amendment moves from Draft to PendingApproval, then to Scheduled
 * or Active when approved, or back to Rejected. SaveDraft edits an amendment and Transition moves
 * it between states; both end by running List, so the caller gets the refreshed rows for the
 * tenant. Approval adds a new versioned TaxRules row (for example, with versions 1 and 2 present
 * the new one is 3) and retires the older active versions of that rule name. Simulate previews the
 * tax effect, and ApplyProductMaster writes an approved rate onto matching Products.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Constraints carry the workflow rules. Status is checked against a fixed list and defaults to
/// Draft, GST and cess rates must lie between 0 and 100, and EffectiveTo must be null or not before
/// EffectiveFrom. Each tenant, notification number and rule name can have only one amendment;
/// SaveDraft checks this first so it can raise error 51201. There is one acknowledgement per
/// amendment, outlet and hub installation. There is one evidence row per amendment, because its key
/// is the amendment Id. There is one alert per tenant and alert key, which Transition builds as
/// action, hyphen and Id, such as Submit-42.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260907200000_AddGstAmendmentCentre")]
public sealed class AddGstAmendmentCentre : Migration
{
    /// <summary>
    /// Everything runs as one SQL batch. Tables and indexes are created only when absent and
    /// procedures use CREATE OR ALTER, so running the script again does not fail. Procedures go
    /// through EXEC because CREATE PROCEDURE must begin its own batch, which is why inner quotes
    /// are doubled. List first sets Scheduled rows whose EffectiveFrom has reached the UTC date to
    /// Active. Transition locks the row with UPDLOCK,HOLDLOCK under XACT_ABORT, so any THROW rolls
    /// back. Approve ends earlier active versions the day before the new start. Simulate with
    /// sample 10000, new rate 18 plus cess 0, and current average 12 gives 1800, 1200 and a
    /// difference of 600.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(@"IF OBJECT_ID('dbo.GstAmendments','U') IS NULL CREATE TABLE dbo.GstAmendments(
 Id bigint IDENTITY CONSTRAINT PK_GstAmendments PRIMARY KEY, ClientTenantId int NOT NULL, TaxRuleId int NULL,
 RuleName nvarchar(80) NOT NULL, GstType nvarchar(30) NOT NULL, GstPercent decimal(9,2) NOT NULL, CessPercent decimal(9,2) NOT NULL,
 EffectiveFrom date NOT NULL, EffectiveTo date NULL, HsnSacScope nvarchar(2000) NOT NULL CONSTRAINT DF_GstAmendments_Hsn DEFAULT(''),
 NotificationNumber nvarchar(100) NOT NULL, NotificationDate date NOT NULL, SourceUrl nvarchar(1000) NOT NULL,
 EvidenceReference nvarchar(500) NOT NULL CONSTRAINT DF_GstAmendments_Evidence DEFAULT(''), ChangeSummary nvarchar(1000) NOT NULL,
 Status nvarchar(20) NOT NULL CONSTRAINT DF_GstAmendments_Status DEFAULT('Draft'),
 CreatedByUserId int NULL, CreatedBy nvarchar(150) NOT NULL, CreatedAt datetime2 NOT NULL,
 SubmittedByUserId int NULL, SubmittedBy nvarchar(150) NOT NULL CONSTRAINT DF_GstAmendments_SubmittedBy DEFAULT(''), SubmittedAt datetime2 NULL,
 ReviewedByUserId int NULL, ReviewedBy nvarchar(150) NOT NULL CONSTRAINT DF_GstAmendments_ReviewedBy DEFAULT(''), ReviewedAt datetime2 NULL,
 ReviewNote nvarchar(500) NOT NULL CONSTRAINT DF_GstAmendments_ReviewNote DEFAULT(''), ActivatedTaxRuleId int NULL,
 RowVersion rowversion NOT NULL,
 CONSTRAINT CK_GstAmendments_Status CHECK(Status IN('Draft','PendingApproval','Scheduled','Active','Rejected','Superseded')),
 CONSTRAINT CK_GstAmendments_Rates CHECK(GstPercent BETWEEN 0 AND 100 AND CessPercent BETWEEN 0 AND 100),
 CONSTRAINT CK_GstAmendments_Dates CHECK(EffectiveTo IS NULL OR EffectiveTo>=EffectiveFrom));
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.GstAmendments') AND name='UX_GstAmendments_Notification') CREATE UNIQUE INDEX UX_GstAmendments_Notification ON dbo.GstAmendments(ClientTenantId,NotificationNumber,RuleName);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.GstAmendments') AND name='IX_GstAmendments_Workflow') CREATE INDEX IX_GstAmendments_Workflow ON dbo.GstAmendments(ClientTenantId,Status,EffectiveFrom);

IF OBJECT_ID('dbo.GstAmendmentOutletAcknowledgements','U') IS NULL CREATE TABLE dbo.GstAmendmentOutletAcknowledgements(
 Id bigint IDENTITY CONSTRAINT PK_GstAmendmentOutletAcks PRIMARY KEY,GstAmendmentId bigint NOT NULL,OutletId int NOT NULL,HubInstallationId nvarchar(100) NOT NULL,
 AppliedTaxRuleId int NULL,AcknowledgedAt datetime2 NOT NULL,ManifestVersion nvarchar(50) NOT NULL CONSTRAINT DF_GstAmendmentAck_Manifest DEFAULT(''),
 CONSTRAINT FK_GstAmendmentOutletAcks_Amendment FOREIGN KEY(GstAmendmentId) REFERENCES dbo.GstAmendments(Id),
 CONSTRAINT UX_GstAmendmentOutletAcks UNIQUE(GstAmendmentId,OutletId,HubInstallationId));
IF OBJECT_ID('dbo.GstAmendmentEvidence','U') IS NULL CREATE TABLE dbo.GstAmendmentEvidence(
 GstAmendmentId bigint CONSTRAINT PK_GstAmendmentEvidence PRIMARY KEY,FileName nvarchar(260) NOT NULL,ContentType nvarchar(100) NOT NULL,Content varbinary(max) NOT NULL,Sha256 char(64) NOT NULL,UploadedAt datetime2 NOT NULL,
 CONSTRAINT FK_GstAmendmentEvidence_Amendment FOREIGN KEY(GstAmendmentId) REFERENCES dbo.GstAmendments(Id));
IF OBJECT_ID('dbo.GstAmendmentAlerts','U') IS NULL CREATE TABLE dbo.GstAmendmentAlerts(
 Id bigint IDENTITY CONSTRAINT PK_GstAmendmentAlerts PRIMARY KEY,GstAmendmentId bigint NOT NULL,ClientTenantId int NOT NULL,AlertKey nvarchar(150) NOT NULL,Severity nvarchar(20) NOT NULL,Title nvarchar(160) NOT NULL,Message nvarchar(500) NOT NULL,CreatedAt datetime2 NOT NULL,ResolvedAt datetime2 NULL,
 CONSTRAINT FK_GstAmendmentAlerts_Amendment FOREIGN KEY(GstAmendmentId) REFERENCES dbo.GstAmendments(Id),CONSTRAINT UX_GstAmendmentAlerts UNIQUE(ClientTenantId,AlertKey));

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_List @ClientTenantId int AS
 UPDATE dbo.GstAmendments SET Status=''Active'' WHERE ClientTenantId=@ClientTenantId AND Status=''Scheduled'' AND EffectiveFrom<=CAST(SYSUTCDATETIME() AS date);
 SELECT a.Id,a.TaxRuleId,a.RuleName,a.GstType,a.GstPercent,a.CessPercent,a.EffectiveFrom,a.EffectiveTo,a.HsnSacScope,a.NotificationNumber,a.NotificationDate,a.SourceUrl,a.EvidenceReference,a.ChangeSummary,a.Status,
  CASE WHEN NULLIF(LTRIM(RTRIM(a.HsnSacScope)),N'''') IS NULL THEN (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=a.ClientTenantId AND (a.TaxRuleId IS NULL OR p.TaxRate=(SELECT GstPercent FROM dbo.TaxRules WHERE Id=a.TaxRuleId)))
       ELSE (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=a.ClientTenantId AND EXISTS(SELECT 1 FROM STRING_SPLIT(a.HsnSacScope,N'','') s WHERE LTRIM(RTRIM(s.value))=LTRIM(RTRIM(p.HsnCode)))) END AffectedProductCount,
  a.CreatedBy,a.CreatedAt,a.SubmittedBy,a.SubmittedAt,a.ReviewedBy,a.ReviewedAt,a.ReviewNote,a.ActivatedTaxRuleId,ISNULL(e.FileName,N'''') EvidenceFileName,ISNULL(e.Sha256,N'''') EvidenceSha256,
  (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=a.ClientTenantId AND o.IsActive=1) OutletCount,(SELECT COUNT(DISTINCT k.OutletId) FROM dbo.GstAmendmentOutletAcknowledgements k WHERE k.GstAmendmentId=a.Id) AcknowledgedOutletCount,
  CAST(CASE WHEN a.Status=''PendingApproval'' OR (a.Status=''Scheduled'' AND a.EffectiveFrom<=DATEADD(day,7,CAST(SYSUTCDATETIME() AS date))) OR (a.Status IN(''Scheduled'',''Active'') AND EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=a.ClientTenantId AND o.IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.GstAmendmentOutletAcknowledgements k WHERE k.GstAmendmentId=a.Id AND k.OutletId=o.Id))) THEN 1 ELSE 0 END AS bit) RequiresAttention
 FROM dbo.GstAmendments a LEFT JOIN dbo.GstAmendmentEvidence e ON e.GstAmendmentId=a.Id WHERE a.ClientTenantId=@ClientTenantId ORDER BY a.CreatedAt DESC;');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_SaveDraft @Id bigint=0,@ClientTenantId int,@TaxRuleId int=NULL,@RuleName nvarchar(80),@GstType nvarchar(30),@GstPercent decimal(9,2),@CessPercent decimal(9,2),@EffectiveFrom date,@EffectiveTo date=NULL,@HsnSacScope nvarchar(2000)=N'''',@NotificationNumber nvarchar(100),@NotificationDate date,@SourceUrl nvarchar(1000),@EvidenceReference nvarchar(500)=N'''',@ChangeSummary nvarchar(1000),@EvidenceFileName nvarchar(260)=N'''',@EvidenceContentType nvarchar(100)=N'''',@Evidence varbinary(max)=NULL,@ActorUserId int=NULL,@ActorName nvarchar(150) AS
 SET NOCOUNT ON;
 IF @Id>0 AND NOT EXISTS(SELECT 1 FROM dbo.GstAmendments WHERE Id=@Id AND ClientTenantId=@ClientTenantId AND Status IN(''Draft'',''Rejected'')) THROW 51200,''Only draft or rejected amendments can be edited.'',1;
 IF EXISTS(SELECT 1 FROM dbo.GstAmendments WHERE ClientTenantId=@ClientTenantId AND NotificationNumber=@NotificationNumber AND RuleName=@RuleName AND Id<>@Id) THROW 51201,''This notification and rule amendment already exists.'',1;
 IF @Id=0 BEGIN INSERT dbo.GstAmendments(ClientTenantId,TaxRuleId,RuleName,GstType,GstPercent,CessPercent,EffectiveFrom,EffectiveTo,HsnSacScope,NotificationNumber,NotificationDate,SourceUrl,EvidenceReference,ChangeSummary,Status,CreatedByUserId,CreatedBy,CreatedAt)
 VALUES(@ClientTenantId,@TaxRuleId,@RuleName,@GstType,@GstPercent,@CessPercent,@EffectiveFrom,@EffectiveTo,@HsnSacScope,@NotificationNumber,@NotificationDate,@SourceUrl,@EvidenceReference,@ChangeSummary,''Draft'',@ActorUserId,@ActorName,SYSUTCDATETIME()); SET @Id=SCOPE_IDENTITY(); END
 ELSE UPDATE dbo.GstAmendments SET TaxRuleId=@TaxRuleId,RuleName=@RuleName,GstType=@GstType,GstPercent=@GstPercent,CessPercent=@CessPercent,EffectiveFrom=@EffectiveFrom,EffectiveTo=@EffectiveTo,HsnSacScope=@HsnSacScope,NotificationNumber=@NotificationNumber,NotificationDate=@NotificationDate,SourceUrl=@SourceUrl,EvidenceReference=@EvidenceReference,ChangeSummary=@ChangeSummary,Status=''Draft'',ReviewNote=N'''' WHERE Id=@Id AND ClientTenantId=@ClientTenantId;
 IF @Evidence IS NOT NULL BEGIN MERGE dbo.GstAmendmentEvidence t USING(SELECT @Id GstAmendmentId) s ON t.GstAmendmentId=s.GstAmendmentId WHEN MATCHED THEN UPDATE SET FileName=@EvidenceFileName,ContentType=@EvidenceContentType,Content=@Evidence,Sha256=CONVERT(varchar(64),HASHBYTES(''SHA2_256'',@Evidence),2),UploadedAt=SYSUTCDATETIME() WHEN NOT MATCHED THEN INSERT(GstAmendmentId,FileName,ContentType,Content,Sha256,UploadedAt) VALUES(@Id,@EvidenceFileName,@EvidenceContentType,@Evidence,CONVERT(varchar(64),HASHBYTES(''SHA2_256'',@Evidence),2),SYSUTCDATETIME()); END
 EXEC dbo.usp_GstAmendment_List @ClientTenantId;');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_Transition @Id bigint,@ClientTenantId int,@Action nvarchar(20),@Note nvarchar(500)=N'''',@ActorUserId int=NULL,@ActorName nvarchar(150) AS
 SET NOCOUNT ON; SET XACT_ABORT ON; BEGIN TRAN;
 DECLARE @Status nvarchar(20),@Maker int,@Submitter int,@RuleName nvarchar(80),@GstType nvarchar(30),@Gst decimal(9,2),@Cess decimal(9,2),@From date,@To date,@OldRuleId int,@NewRuleId int,@WasDefault bit=0;
 SELECT @Status=Status,@Maker=CreatedByUserId,@Submitter=SubmittedByUserId,@RuleName=RuleName,@GstType=GstType,@Gst=GstPercent,@Cess=CessPercent,@From=EffectiveFrom,@To=EffectiveTo,@OldRuleId=TaxRuleId FROM dbo.GstAmendments WITH(UPDLOCK,HOLDLOCK) WHERE Id=@Id AND ClientTenantId=@ClientTenantId;
 IF @Status IS NULL THROW 51202,''GST amendment was not found.'',1;
 IF @Action=''Submit'' BEGIN IF @Status NOT IN(''Draft'',''Rejected'') THROW 51203,''Only a draft can be submitted.'',1; IF NOT EXISTS(SELECT 1 FROM dbo.GstAmendmentEvidence WHERE GstAmendmentId=@Id) THROW 51213,''Attach the official notification evidence before submission.'',1; UPDATE dbo.GstAmendments SET Status=''PendingApproval'',SubmittedByUserId=@ActorUserId,SubmittedBy=@ActorName,SubmittedAt=SYSUTCDATETIME(),ReviewNote=N'''' WHERE Id=@Id; END
 ELSE IF @Action=''Reject'' BEGIN IF @Status<>''PendingApproval'' THROW 51204,''Only a pending amendment can be rejected.'',1; IF NULLIF(LTRIM(RTRIM(@Note)),N'''') IS NULL THROW 51205,''A rejection reason is required.'',1; IF @Maker=@ActorUserId AND @ActorUserId IS NOT NULL THROW 51206,''Maker-checker control requires a different reviewer.'',1; UPDATE dbo.GstAmendments SET Status=''Rejected'',ReviewedByUserId=@ActorUserId,ReviewedBy=@ActorName,ReviewedAt=SYSUTCDATETIME(),ReviewNote=@Note WHERE Id=@Id; END
 ELSE IF @Action=''Approve'' BEGIN
  IF @Status<>''PendingApproval'' THROW 51207,''Only a pending amendment can be approved.'',1; IF @ActorUserId IS NULL OR @ActorUserId IN(@Maker,@Submitter) THROW 51208,''Maker-checker control requires a different approver.'',1;
  IF EXISTS(SELECT 1 FROM dbo.TaxRules r WHERE r.ClientTenantId=@ClientTenantId AND r.Name=@RuleName AND r.IsActive=1 AND r.Id<>ISNULL(@OldRuleId,0) AND r.EffectiveFrom<=ISNULL(@To,''99991231'') AND ISNULL(r.EffectiveTo,''99991231'')>=@From) THROW 51209,''The approved period overlaps another active version of this rule.'',1;
  DECLARE @Version int=(SELECT ISNULL(MAX(Version),0)+1 FROM dbo.TaxRules WHERE ClientTenantId=@ClientTenantId AND Name=@RuleName); SELECT @WasDefault=ISNULL(IsDefault,0) FROM dbo.TaxRules WHERE Id=@OldRuleId AND ClientTenantId=@ClientTenantId;
  UPDATE dbo.TaxRules SET IsActive=0,IsDefault=0,EffectiveTo=CASE WHEN EffectiveFrom<@From THEN DATEADD(day,-1,@From) ELSE EffectiveTo END,UpdatedAt=SYSUTCDATETIME() WHERE ClientTenantId=@ClientTenantId AND Name=@RuleName AND IsActive=1;
  INSERT dbo.TaxRules(ClientTenantId,Name,GstType,GstPercent,CessPercent,Version,EffectiveFrom,EffectiveTo,ChangeReason,IsDefault,IsActive,CreatedAt,UpdatedAt) VALUES(@ClientTenantId,@RuleName,@GstType,@Gst,@Cess,@Version,@From,@To,CONCAT(N''GST notification '',(SELECT NotificationNumber FROM dbo.GstAmendments WHERE Id=@Id),N'': '',(SELECT ChangeSummary FROM dbo.GstAmendments WHERE Id=@Id)),@WasDefault,1,SYSUTCDATETIME(),SYSUTCDATETIME()); SET @NewRuleId=SCOPE_IDENTITY();
  UPDATE dbo.GstAmendments SET Status=CASE WHEN @From>CAST(SYSUTCDATETIME() AS date) THEN ''Scheduled'' ELSE ''Active'' END,ReviewedByUserId=@ActorUserId,ReviewedBy=@ActorName,ReviewedAt=SYSUTCDATETIME(),ReviewNote=@Note,ActivatedTaxRuleId=@NewRuleId WHERE Id=@Id;
 END ELSE THROW 51210,''Unsupported amendment action.'',1;
 IF @Action IN(''Submit'',''Approve'') INSERT dbo.GstAmendmentAlerts(GstAmendmentId,ClientTenantId,AlertKey,Severity,Title,Message,CreatedAt)
  SELECT @Id,@ClientTenantId,CONCAT(@Action,N''-'',@Id),CASE WHEN @Action=''Submit'' THEN ''Warning'' ELSE ''Info'' END,CASE WHEN @Action=''Submit'' THEN N''GST amendment awaiting independent review'' ELSE N''GST amendment scheduled for activation'' END,CASE WHEN @Action=''Submit'' THEN CONCAT(@RuleName,N'' requires maker-checker approval.'') ELSE CONCAT(@RuleName,N'' takes effect on '',CONVERT(nvarchar(10),@From,23),N''. Confirm every outlet receives it.'') END,SYSUTCDATETIME()
  WHERE NOT EXISTS(SELECT 1 FROM dbo.GstAmendmentAlerts WHERE ClientTenantId=@ClientTenantId AND AlertKey=CONCAT(@Action,N''-'',@Id));
 COMMIT; EXEC dbo.usp_GstAmendment_List @ClientTenantId;');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_Simulate @Id bigint,@ClientTenantId int,@SampleTaxable decimal(18,2)=10000 AS
 DECLARE @Scope nvarchar(2000),@OldRule int,@NewRate decimal(9,2),@NewCess decimal(9,2); SELECT @Scope=HsnSacScope,@OldRule=TaxRuleId,@NewRate=GstPercent,@NewCess=CessPercent FROM dbo.GstAmendments WHERE Id=@Id AND ClientTenantId=@ClientTenantId;
 IF @NewRate IS NULL THROW 51211,''GST amendment was not found.'',1;
 ;WITH impacted AS(SELECT p.* FROM dbo.Products p WHERE p.ClientTenantId=@ClientTenantId AND ((NULLIF(LTRIM(RTRIM(@Scope)),N'''') IS NOT NULL AND EXISTS(SELECT 1 FROM STRING_SPLIT(@Scope,N'','') s WHERE LTRIM(RTRIM(p.HsnCode)) LIKE CONCAT(LTRIM(RTRIM(s.value)),N''%''))) OR (NULLIF(LTRIM(RTRIM(@Scope)),N'''') IS NULL AND EXISTS(SELECT 1 FROM dbo.TaxRules r WHERE r.Id=@OldRule AND r.GstPercent=p.TaxRate AND r.CessPercent=p.CessRate))))
 SELECT @Id AmendmentId,COUNT(*) AffectedProductCount,ROUND(@SampleTaxable*ISNULL(AVG(TaxRate+CessRate),0)/100,2) CurrentTaxOnSample,ROUND(@SampleTaxable*(@NewRate+@NewCess)/100,2) ProposedTaxOnSample,ROUND(@SampleTaxable*((@NewRate+@NewCess)-ISNULL(AVG(TaxRate+CessRate),0))/100,2) Difference,ISNULL((SELECT STRING_AGG(CONVERT(nvarchar(max),Name),N'', '') FROM (SELECT TOP(8) Name FROM impacted ORDER BY Name) x),N'''') SampleProducts FROM impacted;');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_ApplyProductMaster @Id bigint,@ClientTenantId int AS
 DECLARE @Scope nvarchar(2000),@Status nvarchar(20),@OldRule int,@Rate decimal(9,2),@Cess decimal(9,2),@Type nvarchar(30); SELECT @Scope=HsnSacScope,@Status=Status,@OldRule=TaxRuleId,@Rate=GstPercent,@Cess=CessPercent,@Type=GstType FROM dbo.GstAmendments WHERE Id=@Id AND ClientTenantId=@ClientTenantId;
 IF @Status NOT IN(''Scheduled'',''Active'') THROW 51212,''Only an approved amendment can update product masters.'',1;
 UPDATE p SET TaxRate=@Rate,CessRate=@Cess,GstType=@Type,UpdatedAt=SYSUTCDATETIME() FROM dbo.Products p WHERE p.ClientTenantId=@ClientTenantId AND ((NULLIF(LTRIM(RTRIM(@Scope)),N'''') IS NOT NULL AND EXISTS(SELECT 1 FROM STRING_SPLIT(@Scope,N'','') s WHERE LTRIM(RTRIM(p.HsnCode)) LIKE CONCAT(LTRIM(RTRIM(s.value)),N''%''))) OR (NULLIF(LTRIM(RTRIM(@Scope)),N'''') IS NULL AND EXISTS(SELECT 1 FROM dbo.TaxRules r WHERE r.Id=@OldRule AND r.GstPercent=p.TaxRate AND r.CessPercent=p.CessRate)));
 SELECT @Id AmendmentId,@@ROWCOUNT UpdatedProductCount;');", suppressTransaction: false);

    /// <summary>
    /// Down makes no changes, so rolling this migration back leaves the four tables, their indexes
    /// and the five procedures in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}
