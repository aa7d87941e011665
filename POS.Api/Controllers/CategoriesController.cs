/*
 * Exposes category create, read, update and delete endpoints and category photo endpoints over
 * ICategoryService. The list and single-category reads carry no authorization attribute here.
 * Photo reads need any signed-in user, while writes and photo uploads need the
 * masters.categories.manage policy. Create and Update both go through SaveAsync and differ only in
 * whether Id is taken from the route.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/categories")]
public class CategoriesController : ControllerBase
{
    private readonly ICategoryService _service;

    public CategoriesController(ICategoryService service)
    {
        _service = service;
    }

    [HttpGet("{id:int}/photo")]
    [Authorize]
    public async Task<IActionResult> Photo(int id, CancellationToken ct)
    { Response.Headers.CacheControl = "no-store"; var photo = await _service.GetPhotoAsync(id, ct); return photo is null ? NoContent() : Ok(photo); }

    [HttpPut("{id:int}/photo")]
    [RequestSizeLimit(4_300_000)]
    [Authorize(Policy = "permission:masters.categories.manage")]
    public async Task<IActionResult> SavePhoto(int id, CataloguePhotoChangeDto request, CancellationToken ct) => Ok(await _service.SavePhotoAsync(id, request, ct));

    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] int? clientId, [FromQuery] int? outletId, CancellationToken cancellationToken)
    {
        var data = await _service.GetAllAsync(clientId, outletId, cancellationToken);
        return Ok(data);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
    {
        var data = await _service.GetByIdAsync(id, cancellationToken);
        return data is not null ? Ok(data) : NotFound();
    }

    [HttpPost]
    [Authorize(Policy = "permission:masters.categories.manage")]
    public async Task<IActionResult> Create(CategoryUpsertDto request, CancellationToken cancellationToken)
    {
        var data = await _service.SaveAsync(request, cancellationToken);
        return Ok(data);
    }

    [HttpPut("{id:int}")]
    [Authorize(Policy = "permission:masters.categories.manage")]
    public async Task<IActionResult> Update(int id, CategoryUpsertDto request, CancellationToken cancellationToken)
    {
        // The route id overwrites any Id in the body, so an update always targets the category
        // named in the URL.
        request.Id = id;
        var data = await _service.SaveAsync(request, cancellationToken);
        return Ok(data);
    }

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "permission:masters.categories.manage")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteAsync(id, cancellationToken);
        return NoContent();
    }
}
