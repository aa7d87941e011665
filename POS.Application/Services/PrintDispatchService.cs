/*
 * Turns a print request into a stored print job and decides how it will be carried out: browser
 * preview, direct printing to a local Windows printer, or queueing for a print bridge that later
 * claims the job. DispatchAsync validates the request and picks the best route through
 * ResolveRouteAsync, using routes and template settings from the owner admin service. It then
 * branches on the route's connection type, and every branch except Windows direct writes a job
 * through CreateResultAsync. The other public methods pass through to the job repository after
 * trimming names, filling blank bridge names with the machine name, and clamping counts and
 * retention limits into fixed ranges. Bridge heartbeats saved here are read back during dispatch
 * to report whether a queued target has a live bridge.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class PrintDispatchService : IPrintDispatchService
{
    public PrintDispatchService(IOwnerAdminService ownerAdminService, IPrintJobRepository printJobRepository)
    {
        _ownerAdminService = ownerAdminService;
        _printJobRepository = printJobRepository;
    }

    /// <summary>
    /// Validation runs before any lookup, so a request with neither HTML nor text content fails
    /// without touching either service. Every failure is a BusinessRuleException, and no job is
    /// stored when one is thrown.
    /// </summary>
    public async Task<PrintJobResultDto> DispatchAsync(PrintJobRequestDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.PrintType))
        {
            throw new BusinessRuleException("Print type is required.");
        }

        if (string.IsNullOrWhiteSpace(request.HtmlContent) && string.IsNullOrWhiteSpace(request.TextContent))
        {
            throw new BusinessRuleException("Print content is required.");
        }

        // When no route matches, a job is still stored as "Browser Fallback" with target "Browser"
        // and one copy. The result reports IsBridgeOnline as true and the execution mode as
        // "Browser".
        var route = await ResolveRouteAsync(request, cancellationToken);
        if (route is null)
        {
            return await CreateResultAsync(
                request,
                null,
                true,
                "Browser Fallback",
                "No print route is configured. Browser print preview will be used.",
                "Browser",
                1,
                cancellationToken,
                true,
                "",
                "Browser");
        }

        // The raster check comes before the browser and Windows branches, so a raster route
        // rejects every print type except "Barcode Label" (compared case-insensitively), and
        // nothing is stored.
        var connection = route.ConnectionType.Trim();
        if (IsRasterConnection(connection) &&
            !request.PrintType.Equals("Barcode Label", StringComparison.OrdinalIgnoreCase))
        {
            throw new BusinessRuleException("Raster routes can print barcode labels only. Select a standard Print Bridge, Windows Direct, or Browser route for this document.");
        }

        if (connection.Equals("Browser", StringComparison.OrdinalIgnoreCase))
        {
            return await CreateResultAsync(
                request,
                route,
                true,
                "Browser Preview",
                $"{request.PrintType} will open in browser print preview using route {route.RouteName}.",
                route.PrinterName,
                route.Copies,
                cancellationToken,
                true,
                "",
                "Browser");
        }

        // This branch creates no job row: BuildImmediateResult returns PrintJobId 0, and the
        // client prints the document itself.
        if (IsWindowsDirect(connection))
        {
            if (string.IsNullOrWhiteSpace(route.PrinterName))
            {
                throw new BusinessRuleException("Select the Windows printer used by this local direct route.");
            }

            return BuildImmediateResult(
                request,
                route,
                "LocalDirect",
                $"{request.PrintType} is ready for direct printing to {route.PrinterName} from GaldaNo Windows POS.");
        }

        // The route's Address wins over its printer name. For example, a blank Address with
        // PrinterName "Kitchen" gives the target "Kitchen".
        var dispatchTarget = string.IsNullOrWhiteSpace(route.Address) ? route.PrinterName : route.Address;
        // The request's outlet takes precedence over the route's outlet when searching for a
        // bridge.
        var bridgeStatus = await GetRouteBridgeStatusAsync(request.OutletId ?? route.OutletId, dispatchTarget, cancellationToken);
        var isBridgeOnline = bridgeStatus is not null && bridgeStatus.IsOnline;
        var message = isBridgeOnline
            ? $"{request.PrintType} queued for {dispatchTarget}. {bridgeStatus!.BridgeName} is online."
            : $"{request.PrintType} queued for {dispatchTarget}, but no online GaldaNo Print Bridge is currently reporting this printer. Start the bridge on the printer PC.";

        // Whether or not a bridge is online, the job is stored as "Queued" with
        // RequiresBrowserPrint false. An offline bridge changes only the message, IsBridgeOnline
        // and the bridge status text.
        return await CreateResultAsync(
            request,
            route,
            false,
            "Queued",
            message,
            dispatchTarget,
            route.Copies,
            cancellationToken,
            isBridgeOnline,
            isBridgeOnline ? $"{bridgeStatus!.BridgeName} online, last seen {BridgeAgeLabel(bridgeStatus.LastSeenAgeSeconds)} ago." : $"No live bridge found for {dispatchTarget}.");
    }

    private static bool IsWindowsDirect(string connection) =>
        connection.Equals("Windows Direct", StringComparison.OrdinalIgnoreCase) ||
        connection.Equals("Windows Printer", StringComparison.OrdinalIgnoreCase);

    private static bool IsRasterConnection(string? connection) =>
        connection?.Equals("Print Bridge (Raster)", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Builds a result that is never persisted. Copies are clamped to 1–10, so 15 becomes 10 and 0
    /// becomes 1. Barcode labels are not forced to one copy here, unlike in CreateResultAsync.
    /// </summary>
    private static PrintJobResultDto BuildImmediateResult(PrintJobRequestDto request, PrintRouteDto route, string executionMode, string message) =>
        new()
        {
            PrintJobId = 0,
            IsAccepted = true,
            RequiresBrowserPrint = true,
            IsBridgeOnline = true,
            ExecutionMode = executionMode,
            Status = "Ready",
            Message = message,
            DispatchTarget = route.PrinterName,
            Copies = Math.Clamp(route.Copies, 1, 10),
            QueuedAt = DateTime.UtcNow,
            Route = route
        };

    /// <summary>
    /// take is clamped to 1–100, so 0 asks for 1 job and 500 asks for 100.
    /// </summary>
    public Task<List<PrintJobDto>> GetPendingAsync(
        int? outletId = null,
        int take = 25,
        CancellationToken cancellationToken = default) =>
        _printJobRepository.GetPendingAsync(outletId, Math.Clamp(take, 1, 100), cancellationToken);

    /// <summary>
    /// The request is modified in place. A blank bridge name becomes the machine name of the
    /// process running this service.
    /// </summary>
    public Task<PrintJobDto> ClaimAsync(int id, PrintJobClaimRequestDto request, CancellationToken cancellationToken = default)
    {
        if (id <= 0)
        {
            throw new BusinessRuleException("Print job is required.");
        }

        request.BridgeName = string.IsNullOrWhiteSpace(request.BridgeName)
            ? Environment.MachineName
            : request.BridgeName.Trim();
        return _printJobRepository.ClaimAsync(id, request, cancellationToken);
    }

    /// <summary>
    /// take is clamped to 10–300 here, so a request for 5 still returns up to 10 jobs.
    /// </summary>
    public Task<List<PrintJobDto>> GetRecentAsync(
        int? outletId = null,
        string status = "",
        int take = 100,
        CancellationToken cancellationToken = default) =>
        _printJobRepository.GetRecentAsync(outletId, status.Trim(), Math.Clamp(take, 10, 300), cancellationToken);

    public Task<PrintJobRetentionSettingsDto> GetRetentionSettingsAsync(
        int? outletId = null,
        CancellationToken cancellationToken = default) =>
        _printJobRepository.GetRetentionSettingsAsync(outletId, cancellationToken);

    public Task<List<PrintBridgeStatusDto>> GetBridgeStatusesAsync(
        int? outletId = null,
        CancellationToken cancellationToken = default) =>
        _printJobRepository.GetBridgeStatusesAsync(outletId, cancellationToken);

    /// <summary>
    /// Normalizes the heartbeat in place before saving it. Blank bridge and machine names fall back
    /// to this process's machine name.
    /// </summary>
    public Task<PrintBridgeStatusDto> SaveBridgeHeartbeatAsync(
        PrintBridgeHeartbeatDto request,
        CancellationToken cancellationToken = default)
    {
        request.BridgeName = string.IsNullOrWhiteSpace(request.BridgeName)
            ? Environment.MachineName
            : request.BridgeName.Trim();
        request.MachineName = string.IsNullOrWhiteSpace(request.MachineName)
            ? Environment.MachineName
            : request.MachineName.Trim();
        // A poll interval of 0 becomes 2 seconds, and 1000 becomes 300.
        request.PollSeconds = Math.Clamp(request.PollSeconds, 2, 300);
        // Both printer lists come out trimmed, free of blanks and duplicates, and sorted. These
        // are the lists BridgeCanHandleTarget later checks targets against.
        request.LocalPrinters = NormalizeTargets(request.LocalPrinters);
        request.AllowedTargets = NormalizeTargets(request.AllowedTargets);
        request.DefaultPrinterName = request.DefaultPrinterName.Trim();
        request.ApiBaseUrl = request.ApiBaseUrl.Trim();
        request.Message = request.Message.Trim();
        return _printJobRepository.SaveBridgeHeartbeatAsync(request, cancellationToken);
    }

    public Task<PrintBridgeStatusDto> StopBridgeAsync(string bridgeName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bridgeName))
        {
            throw new BusinessRuleException("Print bridge name is required.");
        }

        return _printJobRepository.StopBridgeAsync(bridgeName.Trim(), cancellationToken);
    }

    /// <summary>
    /// Retention values are clamped: printed jobs to 1–720 hours, failed jobs to 1–90 days, and the
    /// batch size to 1–50000 rows. The return value is the repository's count.
    /// </summary>
    public Task<int> PurgeAsync(
        int? outletId = null,
        int printedRetentionHours = 24,
        int failedRetentionDays = 7,
        int maxRows = 5000,
        CancellationToken cancellationToken = default) =>
        _printJobRepository.PurgeAsync(
            outletId,
            Math.Clamp(printedRetentionHours, 1, 720),
            Math.Clamp(failedRetentionDays, 1, 90),
            Math.Clamp(maxRows, 1, 50000),
            cancellationToken);

    /// <summary>
    /// Uses the same ranges as PurgeAsync, so saved settings always fall within what a purge
    /// accepts.
    /// </summary>
    public Task<PrintJobRetentionSettingsDto> SaveRetentionSettingsAsync(
        PrintJobRetentionSettingsDto settings,
        CancellationToken cancellationToken = default)
    {
        settings.PrintedRetentionHours = Math.Clamp(settings.PrintedRetentionHours, 1, 720);
        settings.FailedRetentionDays = Math.Clamp(settings.FailedRetentionDays, 1, 90);
        settings.MaxRows = Math.Clamp(settings.MaxRows, 1, 50000);
        return _printJobRepository.SaveRetentionSettingsAsync(settings, cancellationToken);
    }

    public Task<PrintJobDto> UpdateStatusAsync(int id, PrintJobStatusUpdateDto request, CancellationToken cancellationToken = default)
    {
        if (id <= 0)
        {
            throw new BusinessRuleException("Print job is required.");
        }

        if (string.IsNullOrWhiteSpace(request.Status))
        {
            throw new BusinessRuleException("Print status is required.");
        }

        return _printJobRepository.UpdateStatusAsync(id, request, cancellationToken);
    }

    /// <summary>
    /// Both lookups are keyed by the request's outlet. A route must pass every filter, and the
    /// ordering then decides among the routes that remain.
    /// </summary>
    private async Task<PrintRouteDto?> ResolveRouteAsync(PrintJobRequestDto request, CancellationToken cancellationToken)
    {
        var routes = await _ownerAdminService.GetPrintRoutesAsync(request.OutletId, cancellationToken);
        var templateSettings = await _ownerAdminService.GetReceiptTemplateSettingsAsync(request.OutletId, null, cancellationToken);
        var availability = templateSettings;
        var requestedCategories = request.CategoryIds.ToHashSet();
        var requestedPrintType = request.PrintType.Trim();

        // The ordering puts an exact print-type name first, so a "Receipt" request prefers a
        // "Receipt" route over an "Invoice" route. After that it prefers the request's own outlet,
        // then any outlet-bound route over a global one, then the higher specificity score, then
        // default routes, and finally the route name alphabetically.
        return routes
            .Where(route => route.IsActive)
            .Where(route => PrintTypeMatches(route.PrintType, requestedPrintType))
            .Where(route => OwnerAdminService.IsTemplateFamilyEnabled(availability, route.PrintType, route.PaperProfile))
            .Where(route => RouteServiceModeMatches(route.ServiceMode, request.ServiceMode))
            .Where(route => RouteCounterMatches(route.CounterName, request.CounterName))
            .Where(route => RouteCategoriesMatch(route.CategoryIdsCsv, requestedCategories))
            .OrderByDescending(route => route.PrintType.Equals(requestedPrintType, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(route => request.OutletId.HasValue && route.OutletId == request.OutletId.Value)
            .ThenBy(route => route.OutletId.HasValue ? 0 : 1)
            .ThenByDescending(route => SpecificityScore(route, requestedCategories))
            .ThenByDescending(route => route.IsDefault)
            .ThenBy(route => route.RouteName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Invoice and Receipt are interchangeable for matching. Any other type must match exactly,
    /// ignoring case.
    /// </summary>
    private static bool PrintTypeMatches(string routePrintType, string requestedPrintType) =>
        routePrintType.Equals(requestedPrintType, StringComparison.OrdinalIgnoreCase) ||
        (IsInvoicePrintType(requestedPrintType) && IsInvoicePrintType(routePrintType));

    private static bool IsInvoicePrintType(string printType) =>
        string.Equals(printType, "Invoice", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(printType, "Receipt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank or "All" route mode matches every request, including one with no mode. A specific
    /// mode needs the request's trimmed mode to equal the route value; the route value itself is
    /// not trimmed.
    /// </summary>
    private static bool RouteServiceModeMatches(string? routeServiceMode, string? requestServiceMode) =>
        string.IsNullOrWhiteSpace(routeServiceMode) ||
        routeServiceMode.Equals("All", StringComparison.OrdinalIgnoreCase) ||
        (!string.IsNullOrWhiteSpace(requestServiceMode) &&
         routeServiceMode.Equals(requestServiceMode.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same rule as the service mode: a blank or "All" counter on the route accepts any counter.
    /// </summary>
    private static bool RouteCounterMatches(string? routeCounter, string? requestCounter) =>
        string.IsNullOrWhiteSpace(routeCounter) ||
        routeCounter.Equals("All", StringComparison.OrdinalIgnoreCase) ||
        (!string.IsNullOrWhiteSpace(requestCounter) &&
         routeCounter.Equals(requestCounter.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The route passes if it lists no valid category ids, if the request has none, or if the two
    /// sets share at least one id. For example, route "3,5" with request {5,9} passes, while
    /// request {9} is excluded.
    /// </summary>
    private static bool RouteCategoriesMatch(string? routeCategoryIdsCsv, HashSet<int> requestCategoryIds)
    {
        var routeCategories = SplitIds(routeCategoryIdsCsv).ToHashSet();
        return routeCategories.Count == 0 || requestCategoryIds.Count == 0 || routeCategories.Overlaps(requestCategoryIds);
    }

    /// <summary>
    /// The weights double at each step, so a category match (8) outranks any mix of counter, mode
    /// and station (4+2+1=7). The station name affects only this score and is not used as a filter.
    /// </summary>
    private static int SpecificityScore(PrintRouteDto route, HashSet<int> requestCategoryIds)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(route.CategoryIdsCsv) &&
            SplitIds(route.CategoryIdsCsv).Any(requestCategoryIds.Contains))
        {
            score += 8;
        }

        if (!string.IsNullOrWhiteSpace(route.CounterName) &&
            !route.CounterName.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            score += 4;
        }

        if (!string.IsNullOrWhiteSpace(route.ServiceMode) &&
            !route.ServiceMode.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            score += 2;
        }

        if (!string.IsNullOrWhiteSpace(route.StationName))
        {
            score += 1;
        }

        return score;
    }

    /// <summary>
    /// Entries that are non-numeric, zero or negative are dropped. For example, "4, x, -2,7" yields
    /// 4 and 7.
    /// </summary>
    private static IEnumerable<int> SplitIds(string? csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? Enumerable.Empty<int>()
            : csv
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(value => int.TryParse(value, out var id) ? id : 0)
                .Where(id => id > 0);

    /// <summary>
    /// Derives the idempotency key, template, copy count and layout values, stores the job, and
    /// builds the result from the saved row.
    /// </summary>
    private async Task<PrintJobResultDto> CreateResultAsync(
        PrintJobRequestDto request,
        PrintRouteDto? route,
        bool requiresBrowserPrint,
        string status,
        string message,
        string? dispatchTarget,
        int copies,
        CancellationToken cancellationToken,
        bool isBridgeOnline = true,
        string bridgeStatusMessage = "",
        string executionMode = "PrintBridge")
    {
        var effectiveOutletId = request.OutletId ?? route?.OutletId;
        var idempotencyKey = BuildIdempotencyKey(request, dispatchTarget, effectiveOutletId);
        // A data-theme attribute in the HTML overrides the route's template. With neither one
        // present, the template is "Standard".
        var documentTheme = ExtractDocumentOption(request.HtmlContent, "theme");
        var printTemplate = string.IsNullOrWhiteSpace(documentTheme)
            ? route?.PrintTemplate ?? "Standard"
            : documentTheme;
        // Barcode labels always print a single copy, whatever the route says.
        var jobCopies = request.PrintType.Equals("Barcode Label", StringComparison.OrdinalIgnoreCase)
            ? 1
            : Math.Clamp(copies, 1, 10);
        var htmlContent = request.HtmlContent;
        // Profile attributes change only for barcode labels on raster routes, because
        // ApplyRasterRouteProfile returns non-raster HTML unchanged. On raster routes a hidden
        // marker element is appended after the profile is applied.
        if (route is not null && request.PrintType.Equals("Barcode Label", StringComparison.OrdinalIgnoreCase))
        {
            htmlContent = ApplyRasterRouteProfile(htmlContent, route);
            if (IsRasterConnection(route.ConnectionType))
            {
                htmlContent += "<i data-galdano-raster-label='true' hidden></i>";
            }
        }
        // Each layout value falls back to a default when there is no route and is then clamped.
        // For example, a FontScale of 150 becomes 130, a missing one becomes 100, and a missing
        // line width becomes 32.
        var paperProfile = route?.PaperProfile ?? "Thermal80";
        var printDensity = Math.Clamp(route?.PrintDensity ?? 3, 1, 5);
        var fontScale = Math.Clamp(route?.FontScale ?? 100, 85, 130);
        var lineWidthChars = Math.Clamp(route?.LineWidthChars ?? 32, 24, 48);
        var safeWidthMm = Math.Clamp(route?.SafeWidthMm ?? 0, 0, 120);

        var job = await _printJobRepository.CreateAsync(new PrintJobDto
        {
            OutletId = effectiveOutletId,
            PrintRouteId = route?.Id,
            PrintType = request.PrintType.Trim(),
            Title = request.Title.Trim(),
            HtmlContent = htmlContent,
            TextContent = request.TextContent,
            ReferenceNumber = request.ReferenceNumber.Trim(),
            TableCode = request.TableCode.Trim(),
            Token = request.Token.Trim(),
            IdempotencyKey = idempotencyKey,
            Status = status,
            Message = message,
            DispatchTarget = dispatchTarget,
            Copies = jobCopies,
            PaperProfile = paperProfile,
            PrintTemplate = printTemplate,
            PrintDensity = printDensity,
            FontScale = fontScale,
            LineWidthChars = lineWidthChars,
            SafeWidthMm = safeWidthMm
        }, cancellationToken);

        // Status, message, target, copies and the queued time come from the saved job rather than
        // the local values, so the result reflects what the repository stored.
        return new PrintJobResultDto
        {
            PrintJobId = job.Id,
            IsAccepted = true,
            RequiresBrowserPrint = requiresBrowserPrint,
            ExecutionMode = executionMode,
            IsBridgeOnline = isBridgeOnline,
            Status = job.Status,
            Message = job.Message,
            BridgeStatusMessage = bridgeStatusMessage,
            DispatchTarget = job.DispatchTarget,
            Copies = job.Copies,
            QueuedAt = job.CreatedAt,
            Route = route
        };
    }

    /// <summary>
    /// Only attributes already present in the HTML are rewritten; nothing is inserted. Offsets
    /// stored in tenths of a millimetre become millimetres, so 15 becomes "1.5" and -3 becomes
    /// "-0.3". Invariant culture keeps the decimal point as a dot.
    /// </summary>
    private static string ApplyRasterRouteProfile(string html, PrintRouteDto route)
    {
        if (!IsRasterConnection(route.ConnectionType))
        {
            return html;
        }

        var profiled = html;
        if (route.NativePrinterDpi.HasValue)
        {
            profiled = ReplaceDocumentAttribute(profiled, "printer-dpi", route.NativePrinterDpi.Value.ToString());
        }

        if (route.NativeOffsetXTenthsMm.HasValue)
        {
            profiled = ReplaceDocumentAttribute(
                profiled,
                "print-offset-x-mm",
                (route.NativeOffsetXTenthsMm.Value / 10d).ToString("0.###", CultureInfo.InvariantCulture));
        }

        if (route.NativeOffsetYTenthsMm.HasValue)
        {
            profiled = ReplaceDocumentAttribute(
                profiled,
                "print-offset-y-mm",
                (route.NativeOffsetYTenthsMm.Value / 10d).ToString("0.###", CultureInfo.InvariantCulture));
        }

        return profiled;
    }

    /// <summary>
    /// Replaces every occurrence, case-insensitively, and rewrites the value with single quotes.
    /// Matching is limited to one second, after which a RegexMatchTimeoutException is thrown.
    /// </summary>
    private static string ReplaceDocumentAttribute(string html, string name, string value) =>
        Regex.Replace(
            html,
            $@"data-{Regex.Escape(name)}=['""][^'""]*['""]",
            $"data-{name}='{value}'",
            RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(1));

    /// <summary>
    /// Returns the first matching attribute value, HTML-decoded and trimmed. For example,
    /// data-theme="Compact" gives "Compact". An empty quoted value does not match, because the
    /// pattern requires at least one character.
    /// </summary>
    private static string ExtractDocumentOption(string html, string option)
    {
        if (string.IsNullOrWhiteSpace(html) || string.IsNullOrWhiteSpace(option))
        {
            return string.Empty;
        }

        var match = Regex.Match(
            html,
            $@"data-{Regex.Escape(option)}\s*=\s*[\""'](?<value>[^\""']+)[\""']",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return match.Success ? WebUtility.HtmlDecode(match.Groups["value"].Value).Trim() : string.Empty;
    }

    /// <summary>
    /// A key supplied by the caller wins, after trimming. Otherwise the outlet, type, references,
    /// target and both contents are joined with newlines and hashed with SHA-256. The key is
    /// "print:" followed by the first 48 of the 64 uppercase hex digits, so repeating an identical
    /// request to the same target yields the same key.
    /// </summary>
    private static string BuildIdempotencyKey(PrintJobRequestDto request, string? dispatchTarget, int? effectiveOutletId)
    {
        if (!string.IsNullOrWhiteSpace(request.IdempotencyKey))
        {
            return request.IdempotencyKey.Trim();
        }

        var material = string.Join(
            (char)10,
            effectiveOutletId?.ToString() ?? "",
            request.PrintType.Trim(),
            request.ReferenceNumber.Trim(),
            request.TableCode.Trim(),
            request.Token.Trim(),
            (dispatchTarget ?? "").Trim(),
            request.TextContent,
            request.HtmlContent);

        return $"print:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)))[..48]}";
    }

    /// <summary>
    /// Only online bridges that accept the target are considered. Bridges on the same outlet come
    /// first, then the one with the most recent heartbeat (lowest age).
    /// </summary>
    private async Task<PrintBridgeStatusDto?> GetRouteBridgeStatusAsync(int? outletId, string? dispatchTarget, CancellationToken cancellationToken) =>
        (await _printJobRepository.GetBridgeStatusesAsync(outletId, cancellationToken))
            .Where(status => status.IsOnline)
            .Where(status => BridgeCanHandleTarget(status, dispatchTarget))
            .OrderBy(status => status.OutletId == outletId ? 0 : 1)
            .ThenBy(status => status.LastSeenAgeSeconds)
            .FirstOrDefault();

    /// <summary>
    /// A blank target never matches. A non-empty allowed list is exclusive: local printers and the
    /// default printer are then ignored.
    /// </summary>
    private static bool BridgeCanHandleTarget(PrintBridgeStatusDto status, string? dispatchTarget)
    {
        if (string.IsNullOrWhiteSpace(dispatchTarget))
        {
            return false;
        }

        var target = dispatchTarget.Trim();
        var allowed = status.AllowedTargets.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        if (allowed.Count > 0)
        {
            return allowed.Any(value => TargetEquals(value, target));
        }

        return status.LocalPrinters.Any(value => TargetEquals(value, target)) ||
               TargetEquals(status.DefaultPrinterName, target);
    }

    /// <summary>
    /// A null left value never matches. Both sides are trimmed and compared ignoring case.
    /// </summary>
    private static bool TargetEquals(string? left, string right) =>
        left?.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// A null list yields an empty list. Distinct keeps the first spelling of names that differ
    /// only by case, for example "Bar" and "BAR" leave one entry.
    /// </summary>
    private static List<string> NormalizeTargets(IEnumerable<string>? values) =>
        (values ?? Enumerable.Empty<string>())
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .ToList();

    /// <summary>
    /// Divides with truncation, so 45 gives "45s", 125 gives "2m" and 7300 gives "2h".
    /// </summary>
    private static string BridgeAgeLabel(int seconds) =>
        seconds >= 60
            ? seconds >= 3600 ? $"{seconds / 3600}h" : $"{seconds / 60}m"
            : $"{seconds}s";

    private readonly IOwnerAdminService _ownerAdminService;
    private readonly IPrintJobRepository _printJobRepository;
}
