/*
 * Provides plain create, read, update and delete endpoints for customers over ICustomerService,
 * with no authorization attributes in this controller. Create and Update both call SaveAsync.
 * Update first copies the route id into the DTO, so the URL decides which customer changes.
 * GetById returns 404 when the service finds nothing. Delete returns 204 unless the service
 * throws.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using Microsoft.AspNetCore.Mvc;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/customers")]
public class CustomersController : ControllerBase
{
    private readonly ICustomerService _service;

    public CustomersController(ICustomerService service)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken cancellationToken)
    {
        var data = await _service.GetAllAsync(cancellationToken);
        return Ok(data);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
    {
        var data = await _service.GetByIdAsync(id, cancellationToken);
        return data is not null ? Ok(data) : NotFound();
    }

    [HttpPost]
    public async Task<IActionResult> Create(CustomerUpsertDto request, CancellationToken cancellationToken)
    {
        var data = await _service.SaveAsync(request, cancellationToken);
        return Ok(data);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, CustomerUpsertDto request, CancellationToken cancellationToken)
    {
        request.Id = id;
        var data = await _service.SaveAsync(request, cancellationToken);
        return Ok(data);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteAsync(id, cancellationToken);
        return NoContent();
    }
}
