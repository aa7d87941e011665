/*
 * Exposes the product catalogue under api/products. Almost every action goes to IProductService;
 * the outlet copy and preview actions go to IProductCatalogCopyService. The actions only bind
 * route, query and body values and shape the response. A null lookup becomes 404, a photo read
 * with no photo becomes 204, and a delete returns 204; every other action wraps the service result
 * in 200. Every POST, PUT, PATCH and DELETE action carries a permission policy. Create and Update
 * share SaveAsync, and Update takes its id from the route.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/products")]
public class ProductsController(
    IProductService service,
    IProductCatalogCopyService catalogCopyService) : ControllerBase
{
    /// <summary>
    /// These are fixed values returned to clients: one photo per product, a size cap of 3,145,728
    /// bytes (3 × 1024 × 1024, that is 3 MiB), and a 160-pixel source dimension.
    /// </summary>
    [HttpGet("photo-capabilities"), Microsoft.AspNetCore.Authorization.Authorize]
    public IActionResult PhotoCapabilities() => Ok(new { PhotosPerProduct = 1, MaximumPhotoSizeBytes = 3_145_728, SourceDimensionPixels = 160 });
    [HttpGet("{id:int}/photo"), Microsoft.AspNetCore.Authorization.Authorize]
    public async Task<IActionResult> Photo(int id, CancellationToken ct)
    {
        // The header is set before the service call, so both the 200 and the 204 response tell
        // clients and proxies not to store the image.
        Response.Headers.CacheControl = "no-store";
        // The empty property pattern matches any non-null result, so a product without a photo
        // yields 204 rather than 404.
        return await service.GetPhotoAsync(id, ct) is { } photo ? Ok(photo) : NoContent();
    }
    /// <summary>
    /// The 4,300,000-byte request limit sits above the 3,145,728-byte photo cap that
    /// PhotoCapabilities reports, which leaves room for the rest of the request body. Bodies over
    /// the limit are rejected before the action runs.
    /// </summary>
    [HttpPut("{id:int}/photo"), RequestSizeLimit(4_300_000), Microsoft.AspNetCore.Authorization.Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> SavePhoto(int id, CataloguePhotoChangeDto request, CancellationToken ct)
        => Ok(await service.SavePhotoAsync(id, request, ct));

    /// <summary>
    /// The query defaults are mode "all", page 1, pageSize 24, outletId 0 and summary off. They are
    /// forwarded unchanged, and this action does no range checking on page or pageSize.
    /// </summary>
    [HttpGet("catalog-search"), Microsoft.AspNetCore.Authorization.Authorize(Policy = "permission:products.search.view")]
    public async Task<IActionResult> SearchCatalog(
        [FromQuery] string? search,
        [FromQuery] string mode = "all",
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 24,
        [FromQuery] int? clientId = null,
        [FromQuery] int outletId = 0,
        [FromQuery] int? categoryId = null,
        [FromQuery] bool includeSummary = false,
        CancellationToken cancellationToken = default)
    {
        var result = await service.SearchCatalogAsync(search, mode, page, pageSize, clientId, outletId, categoryId, includeSummary, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Every filter is optional and nullable, so a bare GET passes four nulls to GetAllAsync.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] string? search, [FromQuery] int? categoryId, [FromQuery] int? clientId, [FromQuery] int? outletId, CancellationToken cancellationToken)
    {
        var result = await service.GetAllAsync(search, categoryId, clientId, outletId, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Because of the :int constraint, non-numeric segments such as variant-names or uoms never
    /// bind here and reach their own routes instead.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
    {
        var product = await service.GetByIdAsync(id, cancellationToken);
        return product is null ? NotFound() : Ok(product);
    }

    /// <summary>
    /// The barcode segment is passed as given, and a miss returns 404.
    /// </summary>
    [HttpGet("barcode/{barcode}")]
    public async Task<IActionResult> GetByBarcode(string barcode, CancellationToken cancellationToken)
    {
        var product = await service.GetByBarcodeAsync(barcode, cancellationToken);
        return product is null ? NotFound() : Ok(product);
    }

    [HttpGet("{id:int}/outlet-availability"), Authorize(Policy = "permission:products.search.view")]
    public async Task<IActionResult> GetOutletAvailability(int id, CancellationToken cancellationToken)
        => Ok(await service.GetOutletAvailabilityAsync(id, cancellationToken));

    [HttpGet("variant-names")]
    public async Task<IActionResult> GetVariantNames(CancellationToken cancellationToken)
    {
        var result = await service.GetVariantNamesAsync(cancellationToken);
        return Ok(result);
    }

    [HttpGet("barcode-label-settings"), Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> GetBarcodeLabelSettings(CancellationToken cancellationToken)
        => Ok(await service.GetBarcodeLabelSettingsAsync(cancellationToken));

    [HttpPut("barcode-label-settings"), Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> SaveBarcodeLabelSettings(BarcodeLabelSettingsDto request, CancellationToken cancellationToken)
        => Ok(await service.SaveBarcodeLabelSettingsAsync(request, cancellationToken));

    [HttpGet("uoms")]
    public async Task<IActionResult> GetUoms(CancellationToken cancellationToken)
    {
        var result = await service.GetUomsAsync(cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// clientId is optional and goes to the service as is, null included.
    /// </summary>
    [HttpGet("compatibility-groups")]
    public async Task<IActionResult> GetCompatibilityGroups([FromQuery] int? clientId, CancellationToken cancellationToken)
        => Ok(await service.GetCompatibilityGroupsAsync(clientId, cancellationToken));

    [HttpPost("compatibility-groups"), Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> SaveCompatibilityGroup(ProductCompatibilityGroupUpsertDto request, CancellationToken cancellationToken)
        => Ok(await service.SaveCompatibilityGroupAsync(request, cancellationToken));

    [HttpPost("uoms")]
    [Authorize(Policy = "permission:masters.uom.manage")]
    public async Task<IActionResult> SaveUom(ProductUomUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await service.SaveUomAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Create sends the body to SaveAsync unchanged, whatever Id it holds. Update below calls the
    /// same method after forcing the Id.
    /// </summary>
    [HttpPost, Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> Create(ProductUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await service.SaveAsync(request, cancellationToken);
        return Ok(result);
    }
    [HttpPost("bulk-import"), Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> BulkImport(ProductBulkImportRequestDto request, CancellationToken cancellationToken)
        => Ok(await service.BulkImportAsync(request, cancellationToken));
    /// <summary>
    /// The copy-to-outlet and share-to-outlet routes both reach this single action. The preview
    /// action below takes the same request DTO but calls PreviewAsync instead.
    /// </summary>
    [HttpPost("copy-to-outlet")]
    [HttpPost("share-to-outlet")]
    [Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> CopyToOutlet(ProductCatalogCopyRequestDto request, CancellationToken cancellationToken)
       => Ok(await catalogCopyService.CopyAsync(request, cancellationToken));
    [HttpPost("share-to-outlet/preview"), Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> PreviewOutletShare(ProductCatalogCopyRequestDto request, CancellationToken cancellationToken)
        => Ok(await catalogCopyService.PreviewAsync(request, cancellationToken));

    [HttpPut("{id:int}")]
    [Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> Update(int id, ProductUpsertDto request, CancellationToken cancellationToken)
    {
        // The route id overwrites any Id in the body. A PUT to api/products/5 therefore saves
        // product 5 whatever the body says.
        request.Id = id;
        var result = await service.SaveAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpPatch("{id:int}/barcode-label-name"), Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> UpdateBarcodeLabelName(int id, ProductBarcodeLabelNameDto request, CancellationToken cancellationToken)
    {
        // Only LabelName is taken from the body; the product is identified by the route id.
        var result = await service.SaveBarcodeLabelNameAsync(id, request.LabelName, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "permission:masters.products.manage")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        // Returns 204 once the service call completes, with no body.
        await service.DeleteAsync(id, cancellationToken);
        return NoContent();
    }
}
