/*
 * Replaces usp_Jobsheet_UpdateStatus with a version that accepts observed faults and refuses to
 * change closed jobsheets, and Down puts back the earlier version. Each body is passed to EXEC as
 * a string, so every quote inside it is doubled; for example, ''Jobsheet was not found.'' is an
 * ordinary literal once executed. Both versions lock the jobsheet row with UPDLOCK, update it, and
 * write a JobsheetStatusHistory row in the same transaction, rolling back and rethrowing on any
 * error.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// The new Up body throws error 51000 in three cases: the jobsheet is missing for that tenant,
    /// it is already Delivered or Cancelled, or Delivered is requested. It also throws when the
    /// requested status is not one of the listed names. A comment that is blank after trimming
    /// leaves TechnicianNotes unchanged, and a null ExpectedDeliveryAt keeps the stored date.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260802023000_AddObservedFaultsToStatusUpdate")]
    public sealed class AddObservedFaultsToStatusUpdate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ObservedFaults defaults to empty and is trimmed and upper-cased before use, and
            // replaces OtherFault only when given, so omitting it keeps the stored value. The
            // history comment is the plain comment when there are no faults, "Observed faults: X"
            // when the comment is blank, and otherwise "comment | Observed faults: X". The new
            // parameter sits before ExpectedDeliveryAt, so positional callers must pass it in that
            // slot.
            migrationBuilder.Sql(@"EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Jobsheet_UpdateStatus @ClientTenantId int,@JobsheetId int,@Status nvarchar(40),@Comment nvarchar(1000),@ObservedFaults nvarchar(1000)=N'''',@ExpectedDeliveryAt datetime2=NULL,@UpdatedBy nvarchar(150) AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRY BEGIN TRAN;DECLARE @Old nvarchar(40);SELECT @Old=Status FROM dbo.Jobsheets WITH(UPDLOCK,ROWLOCK) WHERE Id=@JobsheetId AND ClientTenantId=@ClientTenantId;IF @Old IS NULL THROW 51000,''Jobsheet was not found.'',1;IF @Old IN(''Delivered'',''Cancelled'') OR @Status=''Delivered'' THROW 51000,''A delivered or cancelled jobsheet is closed, and delivery is recorded through settlement.'',1;IF @Status NOT IN(''Received'',''Diagnosing'',''Awaiting Approval'',''Repairing'',''Ready for Delivery'',''Delivered'',''Cancelled'') THROW 51000,''Invalid repair status.'',1;SET @ObservedFaults=UPPER(LTRIM(RTRIM(COALESCE(@ObservedFaults,N''''))));UPDATE dbo.Jobsheets SET Status=@Status,OtherFault=COALESCE(NULLIF(@ObservedFaults,N''''),OtherFault),ExpectedDeliveryAt=COALESCE(@ExpectedDeliveryAt,ExpectedDeliveryAt),TechnicianNotes=CASE WHEN NULLIF(LTRIM(RTRIM(@Comment)),'''') IS NULL THEN TechnicianNotes ELSE @Comment END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@JobsheetId;INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,UpdatedBy,CreatedAt)VALUES(@ClientTenantId,@JobsheetId,@Old,@Status,CASE WHEN @ObservedFaults=N'''' THEN COALESCE(@Comment,N'''') WHEN NULLIF(LTRIM(RTRIM(@Comment)),N'''') IS NULL THEN N''Observed faults: ''+@ObservedFaults ELSE @Comment+N'' | Observed faults: ''+@ObservedFaults END,@UpdatedBy,SYSUTCDATETIME());COMMIT;END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH END');", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The restored signature has no @ObservedFaults, so a caller built for the new
            // positional order would have its fault text bound to @ExpectedDeliveryAt. This
            // version skips the closed-jobsheet and status-name checks and never writes OtherFault
            // or TechnicianNotes. Values already stored by the newer version stay in the table.
            migrationBuilder.Sql(@"EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Jobsheet_UpdateStatus @ClientTenantId int,@JobsheetId int,@Status nvarchar(40),@Comment nvarchar(1000),@ExpectedDeliveryAt datetime2=NULL,@UpdatedBy nvarchar(150) AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRY BEGIN TRAN;DECLARE @Old nvarchar(40);SELECT @Old=Status FROM dbo.Jobsheets WITH(UPDLOCK,ROWLOCK) WHERE Id=@JobsheetId AND ClientTenantId=@ClientTenantId;IF @Old IS NULL THROW 51000,''Jobsheet was not found.'',1;UPDATE dbo.Jobsheets SET Status=@Status,ExpectedDeliveryAt=COALESCE(@ExpectedDeliveryAt,ExpectedDeliveryAt),UpdatedAt=SYSUTCDATETIME() WHERE Id=@JobsheetId;INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,UpdatedBy,CreatedAt)VALUES(@ClientTenantId,@JobsheetId,@Old,@Status,COALESCE(@Comment,N''''),@UpdatedBy,SYSUTCDATETIME());COMMIT;END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH END');", suppressTransaction: false);
        }
    }
}
