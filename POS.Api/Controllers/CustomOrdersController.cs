/*
 * Serves the HTTP endpoints for custom orders, passing each request to the order service. Every
 * staff endpoint first calls Scope, which checks the outlet against the signed-in user and
 * supplies the tenant id for the service call. The anonymous endpoints skip Scope and are rate
 * limited; they are keyed by a booking channel id or a customer token. Stage changes are split
 * across actions: Transition refuses the stages that have dedicated endpoints. Complete checks the
 * order, builds a fiscal invoice through the invoice service, then links that invoice back to the
 * order.
 */
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Shared.Dtos;
using POS.Shared.Enums;
using POS.Infrastructure.Messaging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
namespace POS.Api.Controllers;
[ApiController][Route("api/custom-orders")][ResponseCache(NoStore=true,Location=ResponseCacheLocation.None)]
public sealed class CustomOrdersController(CustomOrderService service,ICurrentUserContext currentUser,IInvoiceService invoiceService,IOptions<SmsOptions>? smsOptions=null,IHostEnvironment? environment=null):ControllerBase{
 /// <summary>
 /// smsOptions and environment are optional and may be null; only Booking reads them.
 /// </summary>
 private readonly CustomOrderService service=service;private readonly ICurrentUserContext currentUser=currentUser;private readonly IInvoiceService invoiceService=invoiceService;private readonly IOptions<SmsOptions>? smsOptions=smsOptions;private readonly IHostEnvironment? environment=environment;
 [HttpGet][Authorize(Policy="permission:customorders.view")]public async Task<IActionResult> List([FromQuery] int outletId,[FromQuery] string search="",CancellationToken ct=default){int tenantId=Scope(outletId);return Ok(await service.ListAsync(tenantId,outletId,search,ct));}
 [HttpPost][Authorize(Policy="permission:customorders.create")]public async Task<IActionResult> Create([FromQuery] int outletId,CustomOrderCreateRequest request,CancellationToken ct){int tenantId=Scope(outletId);return Ok(await service.CreateAsync(tenantId,outletId,request,currentUser.DisplayName,ct));}
 [HttpGet("{orderId:guid}")][Authorize(Policy="permission:customorders.view")]public async Task<IActionResult> Details(Guid orderId,[FromQuery] int outletId,CancellationToken ct){int tenantId=Scope(outletId);return Ok(await service.DetailsAsync(tenantId,outletId,orderId,ct));}
 /// <summary>
 /// Refuses the five statuses that have their own endpoints, so Transition cannot skip their rules;
 /// for example "Completed" must go through Complete, which enforces payment and invoicing. This
 /// check runs before Scope, so these statuses fail with InvalidOperationException even for an
 /// outlet the user cannot access.
 /// </summary>
 [HttpPost("transition")][Authorize(Policy="permission:customorders.production")]public async Task<IActionResult> Transition([FromQuery] int outletId,CustomOrderTransitionRequest request,CancellationToken ct){if(request.Status is "Quoted" or "Confirmed" or "ProofApproval" or "OutForDelivery" or "Completed") throw new InvalidOperationException("Use the quote, acceptance, proof, dispatch or invoice action for this stage.");int tenantId=Scope(outletId);return Ok(await service.TransitionAsync(tenantId,outletId,request,currentUser.DisplayName,ct));}
 [HttpPost("quote")][Authorize(Policy="permission:customorders.quote")]public async Task<IActionResult> Quote([FromQuery] int outletId,CustomOrderQuoteRequest request,CancellationToken ct) => Ok(await service.QuoteAsync(Scope(outletId),outletId,request,currentUser.DisplayName,ct));
 /// <summary>
 /// Accept only allows a move to Confirmed, and the note must not be blank because it holds the
 /// acceptance evidence. It reuses TransitionAsync, which the Transition endpoint refuses to call
 /// for Confirmed.
 /// </summary>
 [HttpPost("accept")][Authorize(Policy="permission:customorders.quote")]public async Task<IActionResult> Accept([FromQuery] int outletId,CustomOrderTransitionRequest request,CancellationToken ct){if(request.Status!="Confirmed" || string.IsNullOrWhiteSpace(request.Note)) throw new InvalidOperationException("Record the customer's acceptance evidence.");return Ok(await service.TransitionAsync(Scope(outletId),outletId,request,currentUser.DisplayName,ct));}
 [HttpPost("proof")][Authorize(Policy="permission:customorders.production")]public async Task<IActionResult> Proof([FromQuery] int outletId,CustomOrderProofRequest request,CancellationToken ct) => Ok(await service.ProofAsync(Scope(outletId),outletId,request,currentUser.DisplayName,ct));
 [HttpPost("payment")][Authorize(Policy="permission:customorders.payment")]public async Task<IActionResult> Payment([FromQuery] int outletId,CustomOrderPaymentRequest request,CancellationToken ct){int tenantId=Scope(outletId);return Ok(await service.RecordPaymentAsync(tenantId,outletId,request,currentUser.DisplayName,ct));}
 [HttpPost("delivery")][Authorize(Policy="permission:customorders.delivery")]public async Task<IActionResult> Delivery([FromQuery] int outletId,CustomOrderDeliveryUpdateRequest request,CancellationToken ct){int tenantId=Scope(outletId);return Ok(await service.UpdateDeliveryAsync(tenantId,outletId,request,currentUser.DisplayName,ct));}
 [HttpPost("complete")][Authorize(Policy="permission:customorders.payment")]public async Task<IActionResult> Complete([FromQuery] int outletId,CustomOrderCompleteRequest request,CancellationToken ct){
  // Completion runs in a fixed order: load the order, check whether this is a repeat, check the
  // status, lines, payment and fiscal mapping, and only then create the invoice and link it.
  int tenantId=Scope(outletId);var order=await service.GetForInvoiceAsync(tenantId,outletId,request.OrderId,ct);
  if(order.Status=="Completed") {
   // A retry that sends the same CommandId returns the completed order without an error, so a
   // repeated request does not fail; a different CommandId is rejected.
   if(order.InvoiceCommandId==request.CommandId) return Ok(order);
   throw new InvalidOperationException("This order already has its final invoice.");
  }
  // Only Ready or OutForDelivery orders can be invoiced; any earlier stage is refused.
  if(order.Status is not ("Ready" or "OutForDelivery")) throw new InvalidOperationException("Mark the order ready before creating its final invoice.");
  // Every line needs a product id and a whole quantity, because the items below read
  // ProductId.Value and cast Quantity to int. A quantity of 2.5 would otherwise be billed as 2.
  if(order.Lines.Any(x=>!x.ProductId.HasValue || x.Quantity!=decimal.Truncate(x.Quantity))) throw new InvalidOperationException("Map every custom-order line to an inventory product with a whole billing quantity before completion.");
  // Only underpayment is refused; a paid amount above the total passes.
  if(order.PaidAmount<order.TotalAmount) throw new InvalidOperationException("Collect the full balance before creating the final fiscal invoice and completing this order.");
  await service.ValidateFiscalMappingAsync(tenantId,outletId,order,ct);
  // Uses the method of the most recent payment. If there are no payments, or the name does not
  // parse case-insensitively as a PaymentMethod, the invoice falls back to Cash.
  var method=order.Payments.OrderByDescending(x=>x.ReceivedAtUtc).FirstOrDefault()?.Method;
  var paymentMethod=Enum.TryParse<PaymentMethod>(method,true,out var parsed)?parsed:PaymentMethod.Cash;
  // Items follow the order of the lines, so items[0] matches order.Lines.First() below.
  var items=order.Lines.Select(x=>new CreateInvoiceItemDto{ProductId=x.ProductId!.Value,ProductVariantId=x.ProductVariantId,Quantity=(int)x.Quantity,UnitPrice=x.UnitPrice}).ToList();
  // The delivery fee becomes part of the first item's unit price rather than a separate line. It
  // is taken net of that line's tax rate and spread over its quantity. For example, a fee of 11
  // with TaxRate 10 and Quantity 2 gives 11 / 1.1 / 2 = 5, which is added to the unit price.
  if(order.DeliveryFee>0){var feeLine=order.Lines.First();items[0].UnitPrice+=order.DeliveryFee/(1+feeLine.TaxRate/100)/items[0].Quantity;}
  // The request's CommandId is passed to the invoice. ServiceMode is "Home Delivery" only for the
  // HomeDelivery fulfilment type, and "Custom Order" for every other type.
  var invoice=await invoiceService.CreateAsync(new CreateInvoiceDto{CommandId=request.CommandId,OutletId=outletId,InvoiceDate=DateTime.UtcNow,ServiceMode=order.FulfilmentType=="HomeDelivery"?"Home Delivery":"Custom Order",AssignedTo=order.AssignedTo,AssignedRole="Custom Orders",Discount=order.DiscountAmount,AmountPaid=order.PaidAmount,PaymentMethod=paymentMethod,Items=items},ct);
  // Records the new invoice's id and number against the order through the service, along with the
  // acting user's name; the service's result is returned to the caller.
  var completed=await service.LinkInvoiceAsync(tenantId,outletId,request,invoice.Id,invoice.InvoiceNumber,currentUser.DisplayName,ct);
  return Ok(completed);
 }
 [HttpGet("report")][Authorize(Policy="permission:customorders.reports")]public async Task<IActionResult> Report([FromQuery] int outletId,[FromQuery] DateTime fromUtc,[FromQuery] DateTime toUtc,CancellationToken ct){int tenantId=Scope(outletId);return Ok(await service.ReportAsync(tenantId,outletId,fromUtc,toUtc,ct));}
 [HttpGet("{orderId:guid}/attachments/{attachmentId:guid}")][Authorize(Policy="permission:customorders.view")]public async Task<IActionResult> Attachment(Guid orderId,Guid attachmentId,[FromQuery] int outletId,CancellationToken ct){
  int tenantId=Scope(outletId);
  // Attachment content is stored as Base64 and decoded on each request; an unknown attachment
  // returns 404.
  return await service.GetAttachmentAsync(tenantId,outletId,orderId,attachmentId,ct) is {} file?File(Convert.FromBase64String(file.ContentBase64),file.ContentType,file.FileName):NotFound();
 }
 [HttpGet("settings")][Authorize(Policy="permission:customorders.settings")]public async Task<IActionResult> Settings([FromQuery] int outletId,CancellationToken ct) => Ok(await service.GetSettingsAsync(Scope(outletId),outletId,ct));
 /// <summary>
 /// Reports image storage relative to the cutoff from the query string.
 /// </summary>
 [HttpGet("image-storage")][Authorize(Policy="permission:customorders.settings")]
 public async Task<IActionResult> ImageStorage([FromQuery] int outletId,[FromQuery] DateTime cutoffUtc,CancellationToken ct)
  => Ok(await service.StorageAsync(Scope(outletId),outletId,cutoffUtc,ct));

 /// <summary>
 /// Cleanup takes its cutoff from the request body and passes the acting user's name to the
 /// service.
 /// </summary>
 [HttpPost("image-storage/cleanup")][Authorize(Policy="permission:customorders.settings")]
 public async Task<IActionResult> CleanupImages(
  [FromQuery] int outletId,
  CustomOrderImageCleanupRequest request,
  CancellationToken ct) => Ok(await service.CleanupImagesAsync(Scope(outletId),outletId,request.CutoffUtc,currentUser.DisplayName,ct));
 [HttpGet("intake-catalogue")][Authorize(Policy="permission:customorders.create")]
 public async Task<IActionResult> IntakeCatalogue([FromQuery] int outletId,CancellationToken ct)
  => Ok(await service.GetIntakeCatalogueAsync(Scope(outletId),outletId,ct));
 [HttpPut("settings")][Authorize(Policy="permission:customorders.settings")]public async Task<IActionResult> SaveSettings([FromQuery] int outletId,CustomOrderSettingsDto request,CancellationToken ct){int tenantId=Scope(outletId);return Ok(await service.SaveSettingsAsync(tenantId,outletId,request,ct));}
 /// <summary>
 /// Unknown channels return 404. BookingUrl is empty when SMS options are absent or PublicBaseUrl
 /// is blank; otherwise it is built from the cake-order path with the channel id in hyphenated "D"
 /// format. The profile is copied with "with", so only the URL changes.
 /// </summary>
 [AllowAnonymous,HttpGet("booking/{channelId:guid}"),EnableRateLimiting("public-document")]public async Task<IActionResult> Booking(Guid channelId,CancellationToken ct){var profile=await service.GetBookingProfileAsync(channelId,ct);if(profile is null)return NotFound();var baseUrl=smsOptions?.Value.PublicBaseUrl;var url=string.IsNullOrWhiteSpace(baseUrl)?"":SmsShortLinks.PublicUrl(baseUrl,$"cake-order?key={channelId:D}",environment);return Ok(profile with{BookingUrl=url});}
 /// <summary>
 /// Returns 202 Accepted carrying the id of the order created from the public request.
 /// </summary>
 [AllowAnonymous,HttpPost("booking/{channelId:guid}"),EnableRateLimiting("public-document")]public async Task<IActionResult> Submit(Guid channelId,CustomOrderPublicRequest request,CancellationToken ct) => Accepted(new{orderId=await service.SubmitPublicAsync(channelId,request,ct)});
 /// <summary>
 /// The customer token alone identifies the order view; an unknown token returns 404.
 /// </summary>
 [AllowAnonymous,HttpGet("customer/{token:guid}"),EnableRateLimiting("public-document")]public async Task<IActionResult> Customer(Guid token,CancellationToken ct) => await service.GetCustomerViewAsync(token,ct) is {} v ? Ok(v) : NotFound();
 [AllowAnonymous,HttpPost("customer/{token:guid}/action"),EnableRateLimiting("public-document")]public async Task<IActionResult> CustomerAction(Guid token,CustomOrderCustomerAction request,CancellationToken ct) => Accepted(new{orderId=await service.SubmitCustomerActionAsync(token,request,ct)});
 /// <summary>
 /// A missing tenant or an outlet outside the user's OutletIds throws UnauthorizedAccessException.
 /// Super admins bypass the outlet check but still need an active tenant. Only the tenant id is
 /// returned; callers pass outletId on themselves.
 /// </summary>
 private int Scope(int outletId){int tenantId=currentUser.ClientTenantId??throw new UnauthorizedAccessException("No active tenant.");if(!currentUser.IsSuperAdmin && !currentUser.OutletIds.Contains(outletId))throw new UnauthorizedAccessException("Outlet is outside the signed-in user's scope.");return tenantId;}
}
