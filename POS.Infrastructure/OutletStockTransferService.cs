/*
 * Manages stock transfers between two outlets of one tenant: an owner sets up a fixed route
 * pairing a source item with a destination item, the source outlet dispatches along that route,
 * and the destination outlet receives it. ScopeAsync checks every outlet and gives back its
 * tenant, and ChoicesAsync lists the items that may be mapped. Dispatch and receipt run in one
 * database transaction, check the operational-mode guard at its start and again before commit, and
 * return early on a retry. Each write builds a snapshot holding a stock movement from StockAsync,
 * applies it through OutletStockTransferStore and records it with the offline operation recorder.
 */
#pragma warning disable CS1591
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using System.Text.Json;
namespace POS.Infrastructure;
/// <summary>
/// Routes and dispatches are written by raw SQL as JSON payloads with a hash, so all reads go
/// through OutletStockTransferStore.Read.
/// </summary>
public sealed class OutletStockTransferService(PosDbContext db, ICurrentUserContext user, IOutletOperationalModeGuard guard, IOfflineOperationRecorder recorder)
{PosDbContext _db=db;ICurrentUserContext _user=user;IOutletOperationalModeGuard _guard=guard;IOfflineOperationRecorder _recorder=recorder;
/// <summary>
/// Super admins, owners, or holders of any one of the three listed permissions pass.
/// </summary>
void EnsureStockPermission(){if(!_user.IsSuperAdmin&&_user.RoleCode!="OWNER"&&!_user.HasPermission("grn.receive")&&!_user.HasPermission("inventory.write_off")&&!_user.HasPermission("masters.products.manage"))throw new UnauthorizedAccessException("Stock management permission is required to dispatch or receive goods.");}
/// <summary>
/// Returns the outlet's tenant only when it is positive and the user is a super admin or belongs to
/// that tenant. An empty OutletIds list means every outlet of the tenant is allowed, and an unknown
/// outlet yields null and throws.
/// </summary>
async Task<int> ScopeAsync(int outlet,CancellationToken ct){int? t=await _db.Outlets.Where(x=>x.Id==outlet).Select(x=>x.ClientTenantId).SingleOrDefaultAsync(ct);if(t is>0&&(_user.IsSuperAdmin||(_user.ClientTenantId==t&&(_user.OutletIds.Count==0||_user.OutletIds.Contains(outlet)))))return t.Value;throw new UnauthorizedAccessException("This transfer outlet is not assigned to your account.");}
/// <summary>
/// A product whose variants are all inactive, including one with no variants, is offered once with
/// a null variant, and only when the product itself tracks stock. Otherwise each active,
/// stock-tracked variant is offered as "Product / Variant". For example, a product with one such
/// variant and one inactive variant yields a single choice.
/// </summary>
public async Task<List<OutletStockChoiceDto>> ChoicesAsync(int outlet,CancellationToken ct){await ScopeAsync(outlet,ct);return(await _db.Products.AsNoTracking().Include(x=>x.Variants).Where(x=>x.Category.OutletId==outlet&&x.IsActive&&(x.TrackingMode=="None"||x.TrackingMode=="Serial"||x.TrackingMode=="Batch")).OrderBy(x=>x.Name).ToListAsync(ct)).SelectMany(p=>p.Variants.All(v=>!v.IsActive)?p.TrackStock?[new(p.SyncId,null,p.Name,p.Uom,p.TrackingMode)]:[]:p.Variants.Where(v=>v.IsActive&&v.TrackStock).Select(v=>new OutletStockChoiceDto(p.SyncId,v.SyncId,p.Name+" / "+v.Name,p.Uom,p.TrackingMode))).ToList();}
/// <summary>
/// Label length is checked after trimming, so a label of 160 characters with extra surrounding
/// spaces is still accepted.
/// </summary>
public async Task<OutletStockRouteDto>CreateRouteAsync(OutletStockRouteDto request,CancellationToken ct){if(!_user.IsSuperAdmin&&_user.RoleCode!="OWNER")throw new UnauthorizedAccessException("An owner must configure stock transfer mappings.");int tenant=await ScopeAsync(request.SourceOutletId,ct);if(await ScopeAsync(request.DestinationOutletId,ct)!=tenant||request.SourceOutletId==request.DestinationOutletId)throw new InvalidOperationException("Choose two different outlets in the same tenant.");if(request.Id==Guid.Empty||string.IsNullOrWhiteSpace(request.Label)||request.Label.Trim().Length>160)throw new InvalidOperationException("Enter a route identity and a label of at most 160 characters.");
// The source pair must match exactly one current choice, so inactive or untracked items are
// rejected here.
var source=(await ChoicesAsync(request.SourceOutletId,ct)).SingleOrDefault(x=>x.Product==request.SourceProduct&&x.Variant==request.SourceVariant)?? throw new InvalidOperationException("Select an available source item.");
// The request is normalized before hashing: tracking mode "None" becomes null and the label and
// UOM are trimmed. A retry with the same raw input therefore gives the same hash.
if(!(await ChoicesAsync(request.DestinationOutletId,ct)).Any(x=>x.Product==request.DestinationProduct&&x.Variant==request.DestinationVariant&&x.TrackingMode==source.TrackingMode))throw new InvalidOperationException("Select a destination item with the same tracking mode.");request.TrackingMode=source.TrackingMode=="None"?null:source.TrackingMode;request.ClientTenantId=tenant;request.Label=request.Label.Trim();request.Uom=source.Uom.Trim();
// Both sides are resolved before the transaction opens, with the normalized tracking mode.
await OutletStockTransferStore.ItemAsync(_db,tenant,request.SourceOutletId,request.SourceProduct,request.SourceVariant,request.Uom,ct,request.TrackingMode);
await OutletStockTransferStore.ItemAsync(_db,tenant,request.DestinationOutletId,request.DestinationProduct,request.DestinationVariant,request.Uom,ct,request.TrackingMode);
// Serializable isolation plus the lock on the route id ensure the existence check and the insert
// below cannot interleave with a concurrent create of the same id.
await using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);await OutletStockTransferStore.LockAsync(_db,request.Id,ct);
// An identical repeat returns without inserting. A different payload under an existing id is
// refused, because routes never change once stored.
var existing=await _db.Database.SqlQuery<string>($"SELECT PayloadHash AS Value FROM dbo.OutletStockRoutes WHERE Id={request.Id} AND ClientTenantId={tenant}").SingleOrDefaultAsync(ct);if(existing!=null&&existing!=OutletStockTransferStore.Hash(request))throw new InvalidOperationException("Transfer mappings are immutable. Create a separate mapping for different items.");if(existing==null)await _db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.OutletStockRoutes(Id,ClientTenantId,SourceOutletId,DestinationOutletId,PayloadJson,PayloadHash) VALUES({request.Id},{tenant},{request.SourceOutletId},{request.DestinationOutletId},{JsonSerializer.Serialize(request)},{OutletStockTransferStore.Hash(request)})",ct);await tx.CommitAsync(ct);return request;}
public async Task<List<OutletStockRouteDto>>RoutesAsync(int outlet,CancellationToken ct){int tenant=await ScopeAsync(outlet,ct);return(await _db.Database.SqlQuery<string>($"SELECT PayloadJson AS Value FROM dbo.OutletStockRoutes WHERE ClientTenantId={tenant} AND (SourceOutletId={outlet} OR DestinationOutletId={outlet})").ToListAsync(ct)).Select(OutletStockTransferStore.Read<OutletStockRouteDto>).OrderBy(x=>x.Label).ToList();}
/// <summary>
/// Pages are 50 rows, and page is clamped to 1..100000. For example, page 3 skips 100 rows, and the
/// largest skip, 4,999,950, fits in an int.
/// </summary>
public async Task<List<OutletStockTransferView>>TransfersAsync(int outlet,CancellationToken ct,int page=1){int tenant=await ScopeAsync(outlet,ct);int skip=checked((Math.Clamp(page,1,100000)-1)*50);
// Unreceived transfers sort first, then newest DispatchedAt, with Id as a tiebreak so paging order
// stays stable.
var ids=await _db.Database.SqlQuery<string>($"SELECT d.PayloadJson AS Value FROM dbo.OutletStockDispatches d LEFT JOIN dbo.OutletStockReceipts r ON r.Id=d.Id AND r.ClientTenantId=d.ClientTenantId WHERE d.ClientTenantId={tenant} AND (d.SourceOutletId={outlet} OR d.DestinationOutletId={outlet}) ORDER BY CASE WHEN r.Id IS NULL THEN 0 ELSE 1 END,TRY_CONVERT(datetime2,JSON_VALUE(d.PayloadJson,'$.DispatchedAt')) DESC,d.Id OFFSET {skip} ROWS FETCH NEXT 50 ROWS ONLY").ToListAsync(ct);var docs=ids.Select(OutletStockTransferStore.Read<OutletStockDispatchDto>).ToList();var idJson=JsonSerializer.Serialize(docs.Select(x=>x.Id));
// The page's ids are passed as one JSON array and expanded by OPENJSON. A dispatch without a
// receipt pairs with null.
var receipts=(await _db.Database.SqlQuery<string>($"SELECT PayloadJson AS Value FROM dbo.OutletStockReceipts WHERE ClientTenantId={tenant} AND Id IN(SELECT CONVERT(uniqueidentifier,[value]) FROM OPENJSON({idJson}))").ToListAsync(ct)).Select(OutletStockTransferStore.Read<OutletStockReceiptDto>).ToDictionary(x=>x.TransferId);return docs.Select(d=>new OutletStockTransferView(d,receipts.GetValueOrDefault(d.Id))).ToList();}
/// <summary>
/// If a dispatch with this OperationId already exists, a retry must match its route, quantity,
/// trimmed reason and the hash of its unit selection. An exact match writes nothing and just
/// commits. A new dispatch is prepared, validated, turned into a TransferOut snapshot, applied and
/// recorded. Rollback uses CancellationToken.None so a cancelled request still rolls back.
/// </summary>
public async Task DispatchAsync(OutletStockDispatchRequest request,CancellationToken ct){EnsureStockPermission();int tenant=await ScopeAsync(request.OutletId,ct);await _db.BeginTransactionAsync(ct);try{await _guard.EnsureCloudWriteAllowedAsync(request.OutletId,ct);await OutletStockTransferStore.LockAsync(_db,request.OperationId,ct);var route=await OutletStockTransferStore.RouteAsync(_db,request.RouteId,tenant,ct);if(route.SourceOutletId!=request.OutletId)throw new InvalidOperationException("Dispatch must be performed at the source outlet.");string reason=request.Reason?.Trim()??"";var existing=await OutletStockTransferStore.DispatchAsync(_db,request.OperationId,tenant,ct);if(existing!=null){if(existing.Route.Id!=request.RouteId||existing.Quantity!=request.Quantity||existing.Reason!=reason||OutletStockTransferStore.Hash(existing.Units)!=OutletStockTransferStore.Hash(OutletTrackedStockTransfer.Selection(request.Units,route.TrackingMode,request.Quantity)))throw new InvalidOperationException("Dispatch retry differs from the accepted request.");}
else{var document=await OutletTrackedStockTransfer.PrepareAsync(_db,new OutletStockDispatchDto(request.OperationId,route,request.Quantity,reason,DateTime.UtcNow,_user.DisplayName),request.Units,ct);OutletStockTransferStore.ValidateDispatch(document,tenant);var snapshot=new OutletStockTransferSnapshot{Action="Dispatch",Dispatch=document,Stock=await StockAsync(document,null,ct)};await OutletStockTransferStore.ApplyAsync(_db,snapshot,tenant,request.OutletId,false,ct);await _recorder.RecordAsync("OutletStockTransfer","Snapshot",document.Id.ToString(),snapshot,ct);}await _guard.EnsureCloudWriteAllowedAsync(request.OutletId,ct);await _db.CommitTransactionAsync(ct);}catch{await _db.RollbackTransactionAsync(CancellationToken.None);throw;}}
/// <summary>
/// Locks on the transfer id, not the receipt id. If a receipt already exists for the dispatch, the
/// call writes nothing, even with a different OperationId. A new receipt stores the dispatch
/// document's hash.
/// </summary>
public async Task ReceiveAsync(OutletStockReceiptRequest request,CancellationToken ct){EnsureStockPermission();int tenant=await ScopeAsync(request.OutletId,ct);if(request.OperationId==Guid.Empty)throw new InvalidOperationException("A receipt identity is required.");await _db.BeginTransactionAsync(ct);try{await _guard.EnsureCloudWriteAllowedAsync(request.OutletId,ct);await OutletStockTransferStore.LockAsync(_db,request.TransferId,ct);var document=await OutletStockTransferStore.DispatchAsync(_db,request.TransferId,tenant,ct)??throw new InvalidOperationException("Wait for the source dispatch to synchronize before receiving goods.");if(document.Route.DestinationOutletId!=request.OutletId)throw new InvalidOperationException("Receive goods at their destination outlet.");if(await OutletStockTransferStore.ReceiptAsync(_db,document.Id,tenant,ct)==null){var receipt=new OutletStockReceiptDto(request.OperationId,document.Id,tenant,document.Route.SourceOutletId,request.OutletId,OutletStockTransferStore.Hash(document),DateTime.UtcNow,_user.DisplayName);var snapshot=new OutletStockTransferSnapshot{Action="Receive",Dispatch=document,Receipt=receipt,Stock=await StockAsync(document,receipt,ct)};await OutletStockTransferStore.ApplyAsync(_db,snapshot,tenant,request.OutletId,false,ct);await _recorder.RecordAsync("OutletStockTransfer","Snapshot",document.Id.ToString(),snapshot,ct);}await _guard.EnsureCloudWriteAllowedAsync(request.OutletId,ct);await _db.CommitTransactionAsync(ct);}catch{await _db.RollbackTransactionAsync(CancellationToken.None);throw;}}
/// <summary>
/// A null receipt selects the dispatch side: source outlet and item, TransferOut, the dispatch id
/// and DispatchedAt. Otherwise it uses the destination outlet and item, TransferIn, the receipt's
/// OperationId and ReceivedAt. The quantity is the same on both sides.
/// </summary>
async Task<OutletStockAdjustmentSnapshotDto>StockAsync(OutletStockDispatchDto doc,OutletStockReceiptDto receipt,CancellationToken ct){var r=doc.Route;bool dispatch=receipt==null;int outlet=dispatch?r.SourceOutletId:r.DestinationOutletId;var item=await OutletStockTransferStore.ItemAsync(_db,r.ClientTenantId,outlet,dispatch?r.SourceProduct:r.DestinationProduct,dispatch?r.SourceVariant:r.DestinationVariant,r.Uom,ct,r.TrackingMode);return new OutletStockAdjustmentSnapshotDto{OperationId=dispatch?doc.Id:receipt.OperationId,EffectsVersion=1,Units=OutletTrackedStockTransfer.StockSelection(doc,!dispatch),Movement=new StockMovement{ClientTenantId=r.ClientTenantId,OutletId=outlet,ProductId=item.Product,ProductVariantId=item.Variant,MovementType=dispatch?StockMovementType.TransferOut:StockMovementType.TransferIn,Quantity=doc.Quantity,ReferenceType=ReferenceType.Transfer,Reason=OutletStockTransferStore.MovementReason(doc.Id,dispatch),CreatedAt=dispatch?doc.DispatchedAt:receipt.ReceivedAt}};}}
#pragma warning restore CS1591
