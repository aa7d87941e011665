/*
 * Validates and applies serial- or batch-tracked units for stock transfers between outlets.
 * Selection normalizes the requested units. PrepareAsync locks the source inventory key and
 * captures the matching unit rows as UnitFacts, which Validate checks for availability. ApplyAsync
 * then acts on a stored snapshot. On dispatch it marks serials in transit or deducts batch
 * quantity. On receive it creates or tops up units, after ReleaseSourceAsync marks the source
 * serials transferred. Each change is re-read after saving and recorded on the snapshot, and a
 * replay must reproduce the recorded changes.
 */
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data; using POS.Infrastructure.Repositories; using POS.Shared.Dtos;
namespace POS.Infrastructure;
internal static class OutletTrackedStockTransfer
{
 /// <summary>
 /// Returns null for untracked routes and rejects any cost or dates supplied by the caller, so
 /// these can only come from stored facts. Serials are trimmed, with null becoming empty, and
 /// sorted ignoring case, so " b","A" becomes "A","b".
 /// </summary>
 internal static OutletStockUnitSelection Selection(OutletStockUnitSelection value,string mode,int quantity)
 { if(mode is null or "None"){if(value is not null)throw new InvalidOperationException("This route carries quantity-tracked stock.");return null;}
 if(mode is not ("Serial" or "Batch") || value is null || value.Mode!=mode || value.Serials is null || value.BatchNumber is null || value.UnitCost.HasValue || value.ManufacturedAt.HasValue || value.ExpiresAt.HasValue)
  throw new InvalidOperationException("Select exact units. Transfer costs and dates come from existing stock.");
 var serials=value.Serials.Select(x=>x?.Trim()??"").OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToList();
 // Serial mode needs exactly one serial per unit and a quantity of 1 to 1000. Each serial must be
 // 1 to 100 characters and distinct ignoring case, and the batch number must be blank. For
 // example, quantity 2 with "A","a" fails as a duplicate.
 if(mode=="Serial" && (quantity<=0||quantity>1000||serials.Count!=quantity||serials.Any(x=>x.Length is<1 or>100)||serials.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=serials.Count||!string.IsNullOrWhiteSpace(value.BatchNumber)))throw new InvalidOperationException("Provide one distinct serial per unit, or one existing batch number.");
 // Batch mode needs no serials and a trimmed batch number of 1 to 80 characters; the quantity is
 // not bounded here.
 if(mode=="Batch" && (serials.Count!=0 || value.BatchNumber.Trim() is not {Length:>0 and <=80})) throw new InvalidOperationException("Provide one distinct serial per unit, or one existing batch number.");
 return new(){Mode=mode,Serials=serials,BatchNumber=value.BatchNumber.Trim()};
 }
 /// <summary>
 /// Outgoing dispatches return the stored selection. Incoming ones rebuild it from the captured
 /// facts, so a received batch carries the source's cost and dates, taken from the first fact only.
 /// </summary>
 internal static OutletStockUnitSelection StockSelection(OutletStockDispatchDto d,bool incoming)
 { if(d.Units is null)return null; if(!incoming)return d.Units; var f=d.UnitFacts;
  return d.Units.Mode=="Serial" ? new OutletStockUnitSelection{Mode="Serial",Serials=f.Select(x=>x.Number).ToList()}
   : new OutletStockUnitSelection{Mode="Batch",BatchNumber=f[0].Number,UnitCost=f[0].UnitCost,ManufacturedAt=f[0].ManufacturedAt,ExpiresAt=f[0].ExpiresAt};
 }
 internal static async Task<OutletStockDispatchDto> PrepareAsync(PosDbContext db,OutletStockDispatchDto d,OutletStockUnitSelection units,CancellationToken ct)
 { var selected=Selection(units,d.Route.TrackingMode,d.Quantity); if(selected is null)return d;
  var r=d.Route; var item=await OutletStockTransferStore.ItemAsync(db,r.ClientTenantId,r.SourceOutletId,r.SourceProduct,r.SourceVariant,r.Uom,ct,r.TrackingMode);
  // The inventory key lock is taken before the unit rows are read; the key uses "base" when there
  // is no variant.
  await StockMovementRepository.LockInventoryKeysAsync(db,[$"inventory:{r.SourceOutletId}:{item.Product}:{item.Variant?.ToString()??"base"}"],ct);
  var facts=new List<OutletStockUnitState>();var numbers=selected.Mode=="Serial"?selected.Serials:new List<string>{selected.BatchNumber};
  // Any selected number that is missing at the source outlet fails the whole preparation.
  foreach(var number in numbers)facts.Add(await OutletTrackedStockAdjustment.ReadAsync(db,r.ClientTenantId,r.SourceOutletId,item.Product,item.Variant,number,selected.Mode=="Serial",ct)??throw new InvalidOperationException("A selected serial or batch is not present at the source outlet."));
  var prepared=d with{Units=selected,UnitFacts=facts}; Validate(prepared); return prepared;
 }
 internal static void Validate(OutletStockDispatchDto d)
 { var u=Selection(d.Units,d.Route.TrackingMode,d.Quantity); if(u is null){if(d.UnitFacts is not null)throw new InvalidOperationException("Quantity transfers cannot contain tracked-unit facts.");return;}
  var facts=d.UnitFacts ?? throw new InvalidOperationException("Dispatch unit facts are missing."); var numbers=u.Mode=="Serial"?u.Serials:new List<string>{u.BatchNumber};
  // Facts must match the selection one-to-one. They need set timestamps, no transfer or sale link,
  // non-negative cost and reservation, and manufacture no later than expiry. A batch must have
  // enough free quantity, so 10 on hand with 3 reserved allows up to 7.
  if(facts.Count!=numbers.Count || facts.Select(x=>x.Number).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=facts.Count || facts.Any(x=>!numbers.Contains(x.Number,StringComparer.OrdinalIgnoreCase)||x.CreatedAt==default||x.UpdatedAt==default||x.TransferId.HasValue||x.SoldInvoiceItemId.HasValue||x.UnitCost<0||x.ReservedQuantity<0||x.ManufacturedAt>x.ExpiresAt||(u.Mode=="Serial"&&(x.Status!="Available"||x.Quantity!=1||x.ReservedQuantity!=0))||(u.Mode=="Batch"&&(x.Status!="Batch"||x.Quantity-x.ReservedQuantity<d.Quantity))))
  throw new InvalidOperationException("The dispatch does not contain available, unreserved unit facts.");
 }
 internal static async Task ApplyAsync(PosDbContext db,OutletStockTransferSnapshot snapshot,bool replay,CancellationToken ct)
 { var d=snapshot.Dispatch;Validate(d); if(d.Units is null)return; var incoming=snapshot.Action=="Receive";var serial=d.Units.Mode=="Serial";var m=snapshot.Stock.Movement;
  // A serial receive first releases the source serials, but only when the source product is found
  // under the source outlet.
  if(serial&&incoming&&await db.Products.AnyAsync(x=>x.ClientTenantId==d.Route.ClientTenantId&&x.SyncId==d.Route.SourceProduct&&x.Category.OutletId==d.Route.SourceOutletId,ct)) await ReleaseSourceAsync(db,d,snapshot.Receipt,ct);
  var expected=snapshot.Stock.UnitChanges;var changes=new List<OutletStockUnitChange>();
  foreach(var fact in d.UnitFacts){var current=await OutletTrackedStockAdjustment.ReadAsync(db,d.Route.ClientTenantId,m.OutletId!.Value,m.ProductId,m.ProductVariantId,fact.Number,serial,ct);
   // On dispatch, the current row must equal the accepted fact. On receive, a serial may land only
   // where it is absent or Transferred and unsold. A batch adds the quantity, so existing 4 plus 3
   // gives 7, or a new row starts from the fact at 0 and becomes 3.
   var after=!incoming?(current!=fact?throw new InvalidOperationException("Dispatched units differ from the accepted source facts."):serial?fact with{Status="InTransit",TransferId=d.Id,Quantity=0,UpdatedAt=d.DispatchedAt}:fact with{Quantity=fact.Quantity-d.Quantity,UpdatedAt=d.DispatchedAt}):serial?(current is not null&&(current.Status!="Transferred"||current.SoldInvoiceItemId.HasValue)?throw new InvalidOperationException("The destination already holds this serial."):fact with{Status="Available",TransferId=null,Quantity=1,ReservedQuantity=0,UpdatedAt=snapshot.Receipt.ReceivedAt}):current is not null&&(current.UnitCost!=fact.UnitCost||current.ManufacturedAt!=fact.ManufacturedAt||current.ExpiresAt!=fact.ExpiresAt)?throw new InvalidOperationException("The destination batch has different cost or date facts. Review its mapping before receiving."):(current??fact with{Quantity=0,ReservedQuantity=0}) with{Quantity=(current?.Quantity??0)+d.Quantity,UpdatedAt=snapshot.Receipt.ReceivedAt};
   // On replay, the count must match and the computed change must appear among the recorded
   // changes.
   var change=new OutletStockUnitChange(current,after); if(replay&&(expected.Count!=d.UnitFacts.Count||!expected.Contains(change)))throw new InvalidOperationException("Transfer unit effects differ from the accepted outlet facts.");
   await OutletTrackedStockAdjustment.SaveAsync(db,d.Route.ClientTenantId,m.OutletId.Value,m.ProductId,m.ProductVariantId,current,after,serial,ct);
   // Re-reading after the save confirms that the stored row equals the computed state.
   if(await OutletTrackedStockAdjustment.ReadAsync(db,d.Route.ClientTenantId,m.OutletId.Value,m.ProductId,m.ProductVariantId,fact.Number,serial,ct)!=after)throw new InvalidOperationException("Transfer units did not retain their accepted facts.");
   changes.Add(change);
  }
  // The recorded list replaces the snapshot's changes, and later replays compare against it.
  snapshot.Stock.UnitChanges=changes;
 }
 internal static async Task ReleaseSourceAsync(PosDbContext db,OutletStockDispatchDto d,OutletStockReceiptDto receipt,CancellationToken ct)
 { if(d.Units?.Mode!="Serial")return; var r=d.Route; var item=await OutletStockTransferStore.ItemAsync(db,r.ClientTenantId,r.SourceOutletId,r.SourceProduct,r.SourceVariant,r.Uom,ct,r.TrackingMode);
  // The source serial must still hold exactly the in-transit state that dispatch wrote. It then
  // becomes Transferred at the receipt time.
  foreach(var fact in d.UnitFacts){var expected=fact with{Status="InTransit",TransferId=d.Id,Quantity=0,UpdatedAt=d.DispatchedAt};var current=await OutletTrackedStockAdjustment.ReadAsync(db,r.ClientTenantId,r.SourceOutletId,item.Product,item.Variant,fact.Number,true,ct);if(current!=expected)throw new InvalidOperationException("The source serial does not match this in-transit dispatch.");
   await OutletTrackedStockAdjustment.SaveAsync(db,r.ClientTenantId,r.SourceOutletId,item.Product,item.Variant,current,expected with{Status="Transferred",UpdatedAt=receipt.ReceivedAt},true,ct);
  }
 }
}
