/*
 * Exposes the owner-administration HTTP API under api/owner-admin. Nearly every action passes its
 * route, query or body values and the request's cancellation token straight to the injected
 * IOwnerAdminService, then returns the result as 200 OK, or 204 No Content for deletes. The one
 * exception is installed-printer discovery, which runs on the API host itself: it launches Windows
 * PowerShell, tries Get-Printer first, falls back to a Win32_Printer CIM query when that yields
 * nothing, and parses the JSON text into InstalledPrinterDto records. The only state the
 * controller keeps is the service reference, and no call order between endpoints is enforced here.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using System.Diagnostics;
using System.Text.Json;

namespace POS.Api.Controllers;

/// <summary>
/// With ApiController, a request whose body cannot be bound or fails model validation gets an
/// automatic 400 response before the action runs, so the service only ever receives bound DTOs.
/// </summary>
[ApiController]
[Route("api/owner-admin")]
public class OwnerAdminController : ControllerBase
{
    /// <summary>
    /// Assigned once by dependency injection; every endpoint except installed-printer discovery
    /// goes through this service.
    /// </summary>
    private readonly IOwnerAdminService _service;

    public OwnerAdminController(IOwnerAdminService service)
    {
        _service = service;
    }

    /// <summary>
    /// Takes no parameters besides the cancellation token, so the service alone decides what the
    /// dashboard covers.
    /// </summary>
    [HttpGet("dashboard")]
    public async Task<IActionResult> GetDashboard(CancellationToken cancellationToken)
    {
        var result = await _service.GetDashboardAsync(cancellationToken);
        return Ok(result);
    }

    [HttpGet("outlets")]
    public async Task<IActionResult> GetOutlets(CancellationToken cancellationToken)
    {
        var result = await _service.GetOutletsAsync(cancellationToken);
        return Ok(result);
    }

    [HttpGet("locations/countries")]
    public async Task<IActionResult> GetCountries(CancellationToken cancellationToken)
    {
        var result = await _service.GetCountriesAsync(cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The country code comes from the query string and is forwarded unchanged; states are looked
    /// up per country, and cities are then looked up per state code by the next endpoint.
    /// </summary>
    [HttpGet("locations/states")]
    public async Task<IActionResult> GetStates([FromQuery] string countryCode, CancellationToken cancellationToken)
    {
        var result = await _service.GetStatesAsync(countryCode, cancellationToken);
        return Ok(result);
    }

    [HttpGet("locations/cities")]
    public async Task<IActionResult> GetCities([FromQuery] string stateCode, CancellationToken cancellationToken)
    {
        var result = await _service.GetCitiesAsync(stateCode, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// One POST route serves both create and update, since the body is an upsert DTO; whatever the
    /// service returns is echoed back.
    /// </summary>
    [HttpPost("outlets")]
    public async Task<IActionResult> SaveOutlet([FromBody] OutletUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveOutletAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The int constraint means a non-numeric id never matches this route and yields 404. When
    /// force is not given in the query it binds to false, and the flag is passed to the service
    /// untouched.
    /// </summary>
    [HttpDelete("outlets/{outletId:int}")]
    public async Task<IActionResult> DeleteOutlet(int outletId, [FromQuery] bool force = false, CancellationToken cancellationToken = default)
    {
        await _service.DeleteOutletAsync(outletId, force, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Uses POST rather than GET because each call asks the service to regenerate the code, so
    /// repeated calls are not expected to return the same value.
    /// </summary>
    [HttpPost("outlets/{outletId:int}/captain-sync-code")]
    public async Task<IActionResult> RegenerateCaptainSyncCode(int outletId, CancellationToken cancellationToken)
    {
        var result = await _service.RegenerateCaptainSyncCodeAsync(outletId, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Tables and menus are read per outlet through the route id, but saved and deleted through
    /// flat routes that carry their own identifiers.
    /// </summary>
    [HttpGet("outlets/{outletId:int}/tables")]
    public async Task<IActionResult> GetTables(int outletId, CancellationToken cancellationToken)
    {
        var result = await _service.GetTablesAsync(outletId, cancellationToken);
        return Ok(result);
    }

    [HttpPost("tables")]
    public async Task<IActionResult> SaveTable([FromBody] DiningTableUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveTableAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("tables/{id:int}")]
    public async Task<IActionResult> DeleteTable(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteTableAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpGet("outlets/{outletId:int}/menus")]
    public async Task<IActionResult> GetMenus(int outletId, CancellationToken cancellationToken)
    {
        var result = await _service.GetMenusAsync(outletId, cancellationToken);
        return Ok(result);
    }

    [HttpPost("menus")]
    public async Task<IActionResult> SaveMenu([FromBody] MenuUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveMenuAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("menus/{id:int}")]
    public async Task<IActionResult> DeleteMenu(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteMenuAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpGet("menus/{menuId:int}/assignments")]
    public async Task<IActionResult> GetMenuAssignments(int menuId, CancellationToken cancellationToken)
    {
        var result = await _service.GetMenuAssignmentsAsync(menuId, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Assignments for a menu are read through the menu id in the route, but saved in bulk from the
    /// body's upsert DTO.
    /// </summary>
    [HttpPost("menus/assignments")]
    public async Task<IActionResult> SaveMenuAssignments([FromBody] MenuAssignmentUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveMenuAssignmentsAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("settings/currency")]
    public async Task<IActionResult> GetCurrencySettings(CancellationToken cancellationToken)
    {
        var result = await _service.GetCurrencySettingsAsync(cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/currency")]
    public async Task<IActionResult> SaveCurrencySettings([FromBody] CurrencySettingsUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveCurrencySettingsAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("settings/credit-policy")]
    public async Task<IActionResult> GetCreditPolicySettings(CancellationToken cancellationToken)
    {
        var result = await _service.GetCreditPolicySettingsAsync(cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/credit-policy")]
    public async Task<IActionResult> SaveCreditPolicySettings([FromBody] CreditPolicySettingsDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveCreditPolicySettingsAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// activeOnly binds to false when absent, and a missing outletId stays null; both are passed
    /// as-is, so the service decides what "no outlet" means.
    /// </summary>
    [HttpGet("discount-coupons")]
    public async Task<IActionResult> GetDiscountCoupons([FromQuery] bool activeOnly, [FromQuery] int? outletId, CancellationToken cancellationToken)
    {
        var result = await _service.GetDiscountCouponsAsync(activeOnly, outletId, cancellationToken);
        return Ok(result);
    }

    [HttpPost("discount-coupons")]
    public async Task<IActionResult> SaveDiscountCoupon([FromBody] DiscountCouponUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveDiscountCouponAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("discount-coupons/{id:int}")]
    public async Task<IActionResult> DeleteDiscountCoupon(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteDiscountCouponAsync(id, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// bestOffer comes from the query string and the quote details from the body. The service takes
    /// them in the opposite order, body first then flag.
    /// </summary>
    [HttpPost("discount-coupons/quote")]
    public async Task<IActionResult> QuoteCouponRedemption([FromQuery] bool bestOffer, [FromBody] CouponRedemptionQuoteDto request, CancellationToken cancellationToken)
    {
        var result = await _service.QuoteCouponRedemptionAsync(request, bestOffer, cancellationToken);
        return Ok(result);
    }

    [HttpGet("settings/invoice-series")]
    public async Task<IActionResult> GetInvoiceSeriesSettings(CancellationToken cancellationToken)
    {
        var result = await _service.GetInvoiceSeriesSettingsAsync(cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/invoice-series")]
    public async Task<IActionResult> SaveInvoiceSeriesSettings([FromBody] InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveInvoiceSeriesSettingsAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// clientTenantId is optional here and in the tax-profile and GST amendment reads; a null is
    /// forwarded rather than replaced with a default.
    /// </summary>
    [HttpGet("settings/tax-rules")]
    public async Task<IActionResult> GetTaxRules([FromQuery] int? clientTenantId, CancellationToken cancellationToken)
    {
        var result = await _service.GetTaxRulesAsync(clientTenantId, cancellationToken);
        return Ok(result);
    }

    [HttpGet("settings/tax-profile")]
    public async Task<IActionResult> GetTaxProfile([FromQuery] int? clientTenantId, CancellationToken cancellationToken)
    {
        var result = await _service.GetClientTaxProfileAsync(clientTenantId, cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/tax-rules")]
    public async Task<IActionResult> SaveTaxRule([FromBody] TaxRuleUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveTaxRuleAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("settings/tax-rules/{id:int}")]
    public async Task<IActionResult> DeleteTaxRule(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteTaxRuleAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpGet("settings/gst-amendments")]
    public async Task<IActionResult> GetGstAmendments([FromQuery] int? clientTenantId, CancellationToken cancellationToken)
    {
        var result = await _service.GetGstAmendmentsAsync(clientTenantId, cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/gst-amendments")]
    public async Task<IActionResult> SaveGstAmendment([FromBody] GstAmendmentUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveGstAmendmentAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// GST amendment ids are constrained to long, while the other entity routes use int. The
    /// submit, simulation and apply-products routes all address one amendment by that id.
    /// </summary>
    [HttpPost("settings/gst-amendments/{id:long}/submit")]
    public async Task<IActionResult> SubmitGstAmendment(long id, CancellationToken cancellationToken)
    {
        var result = await _service.SubmitGstAmendmentAsync(id, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Approve and reject share one decision DTO and differ only in which service method receives
    /// it.
    /// </summary>
    [HttpPost("settings/gst-amendments/approve")]
    public async Task<IActionResult> ApproveGstAmendment([FromBody] GstAmendmentDecisionDto request, CancellationToken cancellationToken)
    {
        var result = await _service.ApproveGstAmendmentAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/gst-amendments/reject")]
    public async Task<IActionResult> RejectGstAmendment([FromBody] GstAmendmentDecisionDto request, CancellationToken cancellationToken)
    {
        var result = await _service.RejectGstAmendmentAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Exposed as GET, so the simulation result for an amendment can be fetched before it is
    /// applied to products through the next endpoint.
    /// </summary>
    [HttpGet("settings/gst-amendments/{id:long}/simulation")]
    public async Task<IActionResult> SimulateGstAmendment(long id, CancellationToken cancellationToken)
    {
        var result = await _service.SimulateGstAmendmentAsync(id, cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/gst-amendments/{id:long}/apply-products")]
    public async Task<IActionResult> ApplyGstAmendmentToProducts(long id, CancellationToken cancellationToken)
    {
        var result = await _service.ApplyGstAmendmentToProductsAsync(id, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Both the outlet and the client tenant filters are optional query values and are forwarded
    /// even when null.
    /// </summary>
    [HttpGet("settings/receipt-template")]
    public async Task<IActionResult> GetReceiptTemplateSettings([FromQuery] int? outletId, [FromQuery] int? clientTenantId, CancellationToken cancellationToken)
    {
        var result = await _service.GetReceiptTemplateSettingsAsync(outletId, clientTenantId, cancellationToken);
        return Ok(result);
    }

    [HttpPost("settings/receipt-template")]
    public async Task<IActionResult> SaveReceiptTemplateSettings([FromBody] ReceiptTemplateSettingsDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveReceiptTemplateSettingsAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("print-routes")]
    public async Task<IActionResult> GetPrintRoutes([FromQuery] int? outletId, CancellationToken cancellationToken)
    {
        var result = await _service.GetPrintRoutesAsync(outletId, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Served by the local discovery helpers instead of the service, so it lists printers installed
    /// on the machine running this API, not on the caller's device.
    /// </summary>
    [HttpGet("print-routes/installed-printers")]
    public async Task<IActionResult> GetInstalledPrinters(CancellationToken cancellationToken)
    {
        var result = await LoadInstalledPrintersAsync(cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// printType is forwarded unchanged; mapping a print type to a route is done entirely by the
    /// service.
    /// </summary>
    [HttpGet("print-routes/resolve")]
    public async Task<IActionResult> ResolvePrintRoute([FromQuery] int? outletId, [FromQuery] string printType, CancellationToken cancellationToken)
    {
        var result = await _service.ResolvePrintRouteAsync(outletId, printType, cancellationToken);
        return Ok(result);
    }

    [HttpPost("print-routes")]
    public async Task<IActionResult> SavePrintRoute([FromBody] PrintRouteUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SavePrintRouteAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("print-routes/{id:int}")]
    public async Task<IActionResult> DeletePrintRoute(int id, CancellationToken cancellationToken)
    {
        await _service.DeletePrintRouteAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions(CancellationToken cancellationToken)
    {
        var result = await _service.GetPermissionsAsync(cancellationToken);
        return Ok(result);
    }

    [HttpGet("roles")]
    public async Task<IActionResult> GetRoles(CancellationToken cancellationToken)
    {
        var result = await _service.GetRolesAsync(cancellationToken);
        return Ok(result);
    }

    [HttpPost("roles")]
    public async Task<IActionResult> SaveRole([FromBody] RoleUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveRoleAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("staff-users")]
    public async Task<IActionResult> GetStaffUsers(CancellationToken cancellationToken)
    {
        var result = await _service.GetStaffUsersAsync(cancellationToken);
        return Ok(result);
    }

    [HttpPost("staff-users")]
    public async Task<IActionResult> SaveStaffUser([FromBody] StaffUserUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveStaffUserAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("staff-users/{id:int}")]
    public async Task<IActionResult> DeleteStaffUser(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteStaffUserAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpGet("approval-rules")]
    public async Task<IActionResult> GetApprovalRules(CancellationToken cancellationToken)
    {
        var result = await _service.GetApprovalRulesAsync(cancellationToken);
        return Ok(result);
    }

    [HttpPost("approval-rules")]
    public async Task<IActionResult> SaveApprovalRule([FromBody] ApprovalRuleUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await _service.SaveApprovalRuleAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Validation is a POST because the request details travel in the body; the outcome is returned
    /// as 200 OK like any other result.
    /// </summary>
    [HttpPost("approval-rules/validate")]
    public async Task<IActionResult> ValidateApproval([FromBody] ApprovalValidationRequestDto request, CancellationToken cancellationToken)
    {
        var result = await _service.ValidateApprovalAsync(request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Creating, validating and listing pending approval OTPs are three independent calls; this
    /// controller keeps no OTP state between them.
    /// </summary>
    [HttpPost("approval-otp")]
    public async Task<IActionResult> CreateApprovalOtp([FromBody] ApprovalOtpCreateDto request, CancellationToken cancellationToken)
    {
        var result = await _service.CreateApprovalOtpAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpPost("approval-otp/validate")]
    public async Task<IActionResult> ValidateApprovalOtp([FromBody] ApprovalOtpValidateDto request, CancellationToken cancellationToken)
    {
        var result = await _service.ValidateApprovalOtpAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("approval-otp/pending")]
    public async Task<IActionResult> GetPendingApprovalOtps(CancellationToken cancellationToken)
    {
        var result = await _service.GetPendingApprovalOtpsAsync(cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Every filter is optional. take defaults to 200 when the query omits it and is passed on
    /// without bounds checking here.
    /// </summary>
    [HttpGet("approval-audit")]
    public async Task<IActionResult> GetApprovalAudit([FromQuery] int? outletId, [FromQuery] string? actionCode,
        [FromQuery] bool? isApproved, [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate, [FromQuery] int take = 200,
        CancellationToken cancellationToken = default)
    {
        // A missing actionCode becomes an empty string, so the filter DTO never holds null for it;
        // the other nullable filters stay null.
        var result = await _service.GetApprovalAuditLogsAsync(new ApprovalAuditFilterDto
        {
            OutletId = outletId,
            ActionCode = actionCode ?? string.Empty,
            IsApproved = isApproved,
            FromDate = fromDate,
            ToDate = toDate,
            Take = take
        }, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Returns an empty list on any non-Windows host, and otherwise makes at most two discovery
    /// attempts.
    /// </summary>
    private static async Task<List<InstalledPrinterDto>> LoadInstalledPrintersAsync(CancellationToken cancellationToken)
    {
        // The OperatingSystem.IsWindows guard also lets the platform analyzer accept the
        // Windows-only PowerShell calls that follow.
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        // The first attempt uses Get-Printer, which supplies PrinterStatus and Type.
        // ConvertTo-Json -Compress emits the result on a single line for the parser.
        var result = await RunPrinterDiscoveryAsync(
            "Get-Printer | Select-Object Name,DriverName,PortName,PrinterStatus,Shared,ShareName,Type | ConvertTo-Json -Compress",
            cancellationToken);

        // A count of zero covers both "no printers" and any failure, since
        // RunPrinterDiscoveryAsync returns an empty list on errors.
        if (result.Count > 0)
        {
            return result;
        }

        // The fallback selects WorkOffline and Local instead of PrinterStatus and Type, so
        // printers found this way map to an empty Status and Type.
        return await RunPrinterDiscoveryAsync(
            "Get-CimInstance Win32_Printer | Select-Object Name,DriverName,PortName,WorkOffline,Shared,ShareName,Local | ConvertTo-Json -Compress",
            cancellationToken);
    }

    /// <summary>
    /// Runs one PowerShell command and returns the printers parsed from its standard output, or an
    /// empty list if the process cannot start, exits non-zero or prints nothing.
    /// </summary>
    private static async Task<List<InstalledPrinterDto>> RunPrinterDiscoveryAsync(string command, CancellationToken cancellationToken)
    {
        // Builds the full path under the system folder, for example
        // System32\WindowsPowerShell\v1.0\powershell.exe. If that file is absent, the bare name
        // "powershell" is used and resolved from PATH.
        var powerShellPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");

        // The command is wrapped in double quotes inside -Command, so any command passed here must
        // not itself contain double quotes. Both redirects require UseShellExecute to be false.
        var startInfo = new ProcessStartInfo
        {
            FileName = System.IO.File.Exists(powerShellPath) ? powerShellPath : "powershell",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{command}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Process.Start returns null when no new process is started. The using declaration
        // disposes the process handle on every return path.
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return [];
        }

        // Both pipes are drained concurrently before waiting for exit. Waiting first could block
        // the child on a full output buffer and hang WaitForExitAsync.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        // Cancelling the token ends this wait with an OperationCanceledException that propagates
        // out of the endpoint; the printer lists are not returned in that case.
        await process.WaitForExitAsync(cancellationToken);

        var output = await outputTask;
        // Standard error is awaited only so its pipe is fully drained; its text is discarded.
        await errorTask;
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        return ParsePrinters(output);
    }

    /// <summary>
    /// ConvertTo-Json emits an array for several printers but a bare object for exactly one, so
    /// both shapes are accepted. For example, output `{"Name":"P1"}` becomes a one-item list, and
    /// `[{"Name":"B"},{"Name":"A"}]` becomes A then B.
    /// </summary>
    private static List<InstalledPrinterDto> ParsePrinters(string output)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        try
        {
            // The first non-whitespace character decides the shape. A JSON null deserializes to
            // null and is replaced by an empty list or an empty PowerShellPrinter, which the name
            // filter below then removes.
            var printers = output.TrimStart().StartsWith("[", StringComparison.Ordinal)
                ? JsonSerializer.Deserialize<List<PowerShellPrinter>>(output, options) ?? []
                : [JsonSerializer.Deserialize<PowerShellPrinter>(output, options) ?? new PowerShellPrinter()];

            // Entries with a blank name are dropped after mapping. The rest are sorted by name
            // using the default string comparer, so the order is culture-sensitive.
            return printers
                .Select(MapPrinter)
                .Where(printer => !string.IsNullOrWhiteSpace(printer.Name))
                .OrderBy(printer => printer.Name)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed or unexpected JSON yields an empty list instead of an error response; only
            // JsonException is caught here.
            return [];
        }
    }

    /// <summary>
    /// Null strings become empty strings so the DTO never carries nulls. PrinterStatus and Type are
    /// turned into text with ToString, so a numeric value such as 3 becomes "3".
    /// </summary>
    private static InstalledPrinterDto MapPrinter(PowerShellPrinter printer)
    {
        return new InstalledPrinterDto
        {
            Name = printer.Name ?? string.Empty,
            DriverName = printer.DriverName ?? string.Empty,
            PortName = printer.PortName ?? string.Empty,
            Status = printer.PrinterStatus?.ToString() ?? string.Empty,
            IsShared = printer.Shared,
            ShareName = printer.ShareName ?? string.Empty,
            Type = printer.Type?.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Property names match case-insensitively. Properties a query does not select keep their
    /// defaults: null for references and false for the bools.
    /// </summary>
    private sealed class PowerShellPrinter
    {
        public string? Name { get; set; }
        public string? DriverName { get; set; }
        public string? PortName { get; set; }
        /// <summary>
        /// Typed as object because System.Text.Json then deserializes the value as a JsonElement,
        /// which accepts either a number or a string from PowerShell.
        /// </summary>
        public object? PrinterStatus { get; set; }
        /// <summary>
        /// These bools are not nullable, so a JSON null for any of them makes deserialization throw
        /// a JsonException, and ParsePrinters returns an empty list.
        /// </summary>
        public bool WorkOffline { get; set; }
        public bool Shared { get; set; }
        public string? ShareName { get; set; }
        public bool Local { get; set; }
        public object? Type { get; set; }
    }
}
