/*
 * Lets serialised items be tracked through outlet transfers and narrows serial returns in the
 * retail allocation procedure. TransferId is added first because the new constraints in the next
 * step refer to it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911220000_AddTrackedTransferIdentity")]
public sealed class AddTrackedTransferIdentity : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        m.Sql("ALTER TABLE dbo.ProductSerialItems ADD TransferId uniqueidentifier NULL;", false);
        // CK_Serial_Transfer ties TransferId to status both ways: it must be set for InTransit or
        // Transferred and null for every other status. A serial number is unique per tenant only
        // among rows that are not Transferred, so a transferred row and the row at the receiving
        // outlet can coexist. Each outlet still holds at most one row per serial.
        m.Sql(@"ALTER TABLE dbo.ProductSerialItems DROP CONSTRAINT CK_Serial_Status;
ALTER TABLE dbo.ProductSerialItems ADD CONSTRAINT CK_Serial_Status CHECK(Status IN(N'Available',N'Reserved',N'Sold',N'Returned',N'Damaged',N'InTransit',N'Transferred'));
ALTER TABLE dbo.ProductSerialItems ADD CONSTRAINT CK_Serial_Transfer CHECK((Status IN(N'InTransit',N'Transferred') AND TransferId IS NOT NULL) OR (Status NOT IN(N'InTransit',N'Transferred') AND TransferId IS NULL));
DROP INDEX UX_ProductSerialItems_Tenant_Serial ON dbo.ProductSerialItems;
CREATE UNIQUE INDEX UX_ProductSerialItems_Tenant_Serial ON dbo.ProductSerialItems(ClientTenantId,SerialNumber) WHERE Status<>N'Transferred';
CREATE UNIQUE INDEX UX_ProductSerialItems_Outlet_Serial ON dbo.ProductSerialItems(ClientTenantId,OutletId,SerialNumber);", false);
        // Patches the procedure text by exact string match. The return update gains a WHERE
        // limiting it to Sold serials of this tenant, outlet, product and variant (a null variant
        // compares as 0) that were sold on the original invoice. If the expected text is absent,
        // error 51902 stops the migration before anything is rewritten. Everything before
        // PROCEDURE is replaced with CREATE OR ALTER so the edited text can be executed.
        m.Sql(@"DECLARE @definition nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID(N'dbo.usp_Retail_AllocateInvoiceLine'));
DECLARE @old nvarchar(max)=N'UPDATE s SET Status=N''Available'',SoldInvoiceItemId=NULL,WarrantyStartsAt=NULL,WarrantyEndsAt=NULL,UpdatedAt=SYSUTCDATETIME() FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value])));';
DECLARE @replacement nvarchar(max)=N'UPDATE s SET Status=N''Available'',SoldInvoiceItemId=NULL,WarrantyStartsAt=NULL,WarrantyEndsAt=NULL,UpdatedAt=SYSUTCDATETIME() FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE s.ClientTenantId=@ClientTenantId AND s.OutletId=@OutletId AND s.ProductId=@ProductId AND ISNULL(s.ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND s.Status=N''Sold'' AND EXISTS(SELECT 1 FROM dbo.InvoiceItems original WHERE original.Id=s.SoldInvoiceItemId AND original.InvoiceId=@OriginalInvoiceId);';
IF @definition IS NULL OR CHARINDEX(@old,@definition)=0 THROW 51902,'Retail serial return definition differs. Review the migration before continuing.',1;
SET @definition=REPLACE(@definition,@old,@replacement);
DECLARE @procedureAt int=CHARINDEX(N'PROCEDURE',UPPER(@definition));
IF @procedureAt=0 THROW 51903,'Retail allocation procedure header is missing.',1;
SET @definition=N'CREATE OR ALTER '+SUBSTRING(@definition,@procedureAt,LEN(@definition));
EXEC sys.sp_executesql @definition;", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Keep transferred serial history and active identity uniqueness.");
}
