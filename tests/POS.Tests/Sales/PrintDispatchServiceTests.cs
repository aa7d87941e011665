/*
 * Tests how PrintDispatchService picks a print route and queues jobs, using fakes for the admin
 * settings and the print job repository. GetPrintRoutesAsync returns the shared _routes list, so a
 * test changes the outcome by adding routes between dispatches. CreateAsync stamps id 77 on the
 * job it is given. The bridge status fake reports "Kitchen PC" online for outlet 5. Results are
 * checked both in the returned dto and in the PrintJobDto passed to CreateAsync.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Sales;

public class PrintDispatchServiceTests
{
    private readonly Fake<IOwnerAdminService> _admin = Fake<IOwnerAdminService>.Create();
    private readonly Fake<IPrintJobRepository> _jobs = Fake<IPrintJobRepository>.Create();
    private readonly List<PrintRouteDto> _routes = [];

    public PrintDispatchServiceTests()
    {
        _admin.On["GetPrintRoutesAsync"] = _ => _routes;
        _admin.On["GetReceiptTemplateSettingsAsync"] = _ => new ReceiptTemplateSettingsDto();
        // Returns the same job object, so a PrintJobId of 77 in the result shows it came from the
        // created job.
        _jobs.On["CreateAsync"] = args => { var job = (PrintJobDto)args[0]!; job.Id = 77; return job; };
        _jobs.On["GetBridgeStatusesAsync"] = _ => new List<PrintBridgeStatusDto>
        {
            new() { BridgeName = "Kitchen PC", OutletId = 5, IsOnline = true, LocalPrinters = ["GRILL"], LastSeenAgeSeconds = 4 }
        };
    }

    private PrintDispatchService Service() => new(_admin.Object, _jobs.Object);

    /// <summary>
    /// A KOT for outlet 5 in category 4, used by both tests.
    /// </summary>
    private static PrintJobRequestDto Kot() => new()
    {
        OutletId = 5, PrintType = "KOT", Title = "KOT 42", TextContent = "2 x Dosa", TableCode = "T3", Token = "KOT-42", CategoryIds = [4]
    };

    [Fact]
    public async Task Kot_goes_to_the_outlet_route_for_its_category_and_is_queued_for_the_online_bridge()
    {
        _routes.Add(new() { Id = 1, RouteName = "All kitchens", PrintType = "KOT", ConnectionType = "Print Bridge", PrinterName = "Kitchen-1", IsDefault = true });
        // Route 1 has no outlet and route 3 is for category 7, so this route must win. Its CSV has
        // spaces and a non-numeric "x" that must not stop category 4 from matching. Its Copies of
        // 0 shows up as 1 on the job.
        _routes.Add(new() { Id = 2, OutletId = 5, RouteName = "Grill", PrintType = "KOT", CategoryIdsCsv = "4, x, 9", ConnectionType = "Print Bridge", PrinterName = "Grill", Copies = 0 });
        _routes.Add(new() { Id = 3, OutletId = 5, RouteName = "Bar", PrintType = "KOT", CategoryIdsCsv = "7", ConnectionType = "Print Bridge", PrinterName = "Bar" });

        var result = await Service().DispatchAsync(Kot());
        // The identical request is dispatched again so the two created jobs' idempotency keys can
        // be compared.
        var again = await Service().DispatchAsync(Kot());

        Assert.Equal((77, "Queued", true), (result.PrintJobId, result.Status, result.IsBridgeOnline));
        Assert.Equal(2, result.Route!.Id);
        var job = (PrintJobDto)_jobs.CallsTo("CreateAsync").First()[0]!;
        Assert.Equal(("Grill", 1, 2), (job.DispatchTarget, job.Copies, job.PrintRouteId));
        Assert.StartsWith("print:", job.IdempotencyKey);
        Assert.Equal(54, job.IdempotencyKey.Length);
        Assert.Equal(job.IdempotencyKey, ((PrintJobDto)_jobs.CallsTo("CreateAsync").Last()[0]!).IdempotencyKey);
        Assert.Contains("Kitchen PC is online", again.Message);
    }

    [Fact]
    public async Task Raster_routes_refuse_receipts_windows_direct_prints_without_a_job_and_no_route_falls_back_to_the_browser()
    {
        // With no routes at all, the dispatch falls back to browser printing.
        var fallback = await Service().DispatchAsync(Kot());
        Assert.Equal(("Browser Fallback", true), (fallback.Status, fallback.RequiresBrowserPrint));

        // A KOT route with no category list, which still matches the category 4 request.
        _routes.Add(new() { Id = 4, OutletId = 5, RouteName = "Counter", PrintType = "KOT", ConnectionType = "Windows Direct", PrinterName = "EPSON" });
        var direct = await Service().DispatchAsync(Kot());
        Assert.Equal((0, "LocalDirect", "EPSON"), (direct.PrintJobId, direct.ExecutionMode, direct.DispatchTarget));
        // Exactly one CreateAsync call is recorded across the fallback and direct dispatches,
        // which, together with PrintJobId 0, shows the Windows Direct route queued no job.
        Assert.Single(_jobs.CallsTo("CreateAsync"));

        _routes.Add(new() { Id = 5, OutletId = 5, RouteName = "Labels", PrintType = "Receipt", ConnectionType = "Print Bridge (Raster)", PrinterName = "TSC" });
        var receipt = new PrintJobRequestDto { OutletId = 5, PrintType = "Receipt", HtmlContent = "<p>Bill</p>" };
        // A receipt sent to a raster bridge route is refused with a BusinessRuleException.
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().DispatchAsync(receipt));
    }
}
