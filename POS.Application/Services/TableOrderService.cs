/*
 * Manages dine-in table bills and QR digital-menu orders for outlets: it opens, saves and closes a
 * table's active order, and moves QR orders through the accept, reject and food-ready steps. Each
 * public state-changing method runs its private Core method through
 * OutletOperationTransaction.RunAsync with the shared unit of work. Most cores check for a usable
 * open shift for the outlet, save, and then record an order snapshot through the offline operation
 * recorder. New orders take their Token from ReserveKotNumberAsync, which also records the
 * reserved number. Per-line source details (origin order id, KOT token, source label) travel
 * inside the item note as ' | '-separated tagged parts; AddSourceMetadata writes them, and
 * CleanNote and the Source helpers read them back when DTOs are built. Table status changes with
 * the orders: Reserved on creation, Occupied once there are items or accepted QR orders, and
 * Available when a bill is emptied, closed or rejected with nothing else open.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Shared.Enums;

namespace POS.Application.Services;

public class TableOrderService : ITableOrderService
{
    private readonly ITableOrderRepository _tableOrderRepository;
    private readonly IProductRepository _productRepository;
    private readonly IShiftService _shiftService;
    /// <summary>
    /// Decides the tenant scope for KOT numbering in ReserveKotNumberAsync: super admins pass no
    /// tenant id.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// Receives both order snapshots and KOT number reservations; every path records its order
    /// snapshots only after SaveChangesAsync.
    /// </summary>
    private readonly IOfflineOperationRecorder _offlineOperationRecorder;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Source label stored in QR orders' OrderSource and written as the Src: tag on merged lines.
    /// The status strings below are the values written to ExternalOrderStatus, and QrStatusNew is
    /// read only by the ordering in ToTableDto.
    /// </summary>
    private const string QrOrderSource = "QR";
    private const string QrStatusNew = "New";
    private const string QrStatusAccepted = "Accepted";
    private const string QrStatusRejected = "Rejected";
    private const string QrStatusFoodReady = "Food Ready";
    /// <summary>
    /// Maximum length of a stored item note; AddSourceMetadata cuts longer results to this many
    /// characters.
    /// </summary>
    private const int TableOrderItemNoteMaxLength = 80;

    public TableOrderService(
        ITableOrderRepository tableOrderRepository,
        IProductRepository productRepository,
        IShiftService shiftService,
        ICurrentUserContext currentUser,
        IOfflineOperationRecorder offlineOperationRecorder,
        IUnitOfWork unitOfWork)
    {
        _tableOrderRepository = tableOrderRepository;
        _productRepository = productRepository;
        _shiftService = shiftService;
        _currentUser = currentUser;
        _offlineOperationRecorder = offlineOperationRecorder;
        _unitOfWork = unitOfWork;
    }

    public async Task<List<DiningTableDto>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        var tables = await _tableOrderRepository.GetTablesAsync(cancellationToken);
        // Each table is projected with ToTableDto, which picks one open order per table; when item
        // products or variants are not loaded, names come back empty.
        return tables.Select(ToTableDto).ToList();
    }

    public async Task<List<DigitalOrderQueueItemDto>> GetExternalOrdersAsync(
        string status = "",
        int take = 200,
        CancellationToken cancellationToken = default)
    {
        // take is clamped to the range 1–500 before the query, so 0 becomes 1 and 1000 becomes
        // 500; the status filter is passed on trimmed, and the empty default is passed through as
        // is.
        var orders = await _tableOrderRepository.GetExternalOrdersAsync(
            status.Trim(),
            Math.Clamp(take, 1, 500),
            cancellationToken);

        return orders.Select(ToDigitalOrderQueueItemDto).ToList();
    }

    /// <summary>
    /// Public wrapper: the core runs inside OutletOperationTransaction.RunAsync with the unit of
    /// work, the same pattern every public state-changing method here follows.
    /// </summary>
    public Task<string> GetNextKotTokenAsync(
        int outletId,
        CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => GetNextKotTokenAsyncCore(outletId, cancellationToken),
            cancellationToken);
    }

    private async Task<string> GetNextKotTokenAsyncCore(
        int outletId,
        CancellationToken cancellationToken = default)
    {
        // Outlet ids of zero or below are rejected before any shift check or numbering work.
        if (outletId <= 0)
        {
            throw new BusinessRuleException("Outlet is required to generate a KOT token.");
        }

        // The shift check comes before the reservation, so a failing check throws before any KOT
        // number is reserved or recorded.
        await _shiftService.RequireUsableOpenShiftAsync(outletId, cancellationToken);

        return await ReserveKotNumberAsync(outletId, cancellationToken);
    }

    public Task<TableOrderDto> OpenAsync(
        string tableCode,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => OpenAsyncCore(tableCode, outletId, cancellationToken),
            cancellationToken);
    }

    private async Task<TableOrderDto> OpenAsyncCore(
        string tableCode,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        // An existing open order for the table is returned as is, so a second call to Open neither
        // creates another order nor reserves another KOT number.
        var existing = await _tableOrderRepository.GetActiveOrderAsync(tableCode, outletId, cancellationToken);
        if (existing is not null)
        {
            // The shift check needs the table's OutletId, so it runs only when the table was
            // loaded with the order; otherwise the existing order is returned without it.
            if (existing.DiningTable is not null)
            {
                await _shiftService.RequireUsableOpenShiftAsync(existing.DiningTable.OutletId, cancellationToken);
            }

            return ToOrderDto(existing);
        }

        // From here on the table's own OutletId is used, whatever was passed as outletId.
        var table = await _tableOrderRepository.GetTableByCodeAsync(tableCode, outletId, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} not found.");
        await _shiftService.RequireUsableOpenShiftAsync(table.OutletId, cancellationToken);
        var now = DateTime.UtcNow;
        // The reserved KOT number becomes the order's Token, which also keys every snapshot
        // RecordAsync writes for this order.
        var operationToken = await ReserveKotNumberAsync(table.OutletId, cancellationToken);

        var order = new TableOrder
        {
            DiningTableId = table.Id,
            DiningTable = table,
            Token = operationToken,
            ServiceMode = "Dine In",
            AssignedTo = "Counter Desk",
            AssignedRole = "Counter Desk",
            StartedAt = now,
            UpdatedAt = now
        };

        // A freshly opened order has no items yet, so the table is Reserved rather than Occupied;
        // SaveAsync later sets Occupied or Available from the item count.
        table.Status = DiningTableStatus.Reserved;
        table.UpdatedAt = now;

        await _tableOrderRepository.AddOrderAsync(order, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(order, cancellationToken);

        // The order is reloaded through the repository instead of mapping the in-memory entity; if
        // the saved order is not found as active, this throws.
        return ToOrderDto(await _tableOrderRepository.GetActiveOrderAsync(
            tableCode,
            table.OutletId,
            cancellationToken)
            ?? throw new BusinessRuleException("Table order was not saved correctly."));
    }

    public Task<TableOrderDto> SaveAsync(
        string tableCode,
        UpsertTableOrderDto request,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => SaveAsyncCore(tableCode, request, outletId, cancellationToken),
            cancellationToken);
    }

    private async Task<TableOrderDto> SaveAsyncCore(
        string tableCode,
        UpsertTableOrderDto request,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        // The table is resolved first so that its OutletId, not the optional argument, scopes the
        // shift check and the active-order lookup.
        var table = await _tableOrderRepository.GetTableByCodeAsync(tableCode, outletId, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} not found.");
        await _shiftService.RequireUsableOpenShiftAsync(table.OutletId, cancellationToken);

        // With no open order, CreateOrderAsync creates and saves one (table Reserved, new KOT
        // token) before the request is applied to it.
        var order = await _tableOrderRepository.GetActiveOrderAsync(tableCode, table.OutletId, cancellationToken)
            ?? await CreateOrderAsync(tableCode, table.OutletId, cancellationToken);

        // The header fields below are overwritten from the request, while Token, StartedAt and the
        // external QR fields keep their values.
        order.CustomerId = request.CustomerId;
        order.ServiceMode = request.ServiceMode;
        // The four assignment inputs go through BillAssignmentDto.From, and its result, not the
        // raw request values, is stored.
        var assignment = BillAssignmentDto.From(
            request.AssignedTo,
            request.AssignedRole,
            request.AssignedStaffUserId,
            request.AssignedStaffName);
        order.AssignedTo = assignment.AssignedTo;
        order.AssignedRole = assignment.AssignedRole;
        order.AssignedStaffUserId = assignment.AssignedStaffUserId;
        order.AssignedStaffName = assignment.AssignedStaffName;
        order.Discount = request.Discount;
        order.Tax = request.Tax;
        order.AmountPaid = request.AmountPaid;
        order.IsSalesReturn = request.IsSalesReturn;
        // An existing source such as QR is kept; only a blank source is set to POS.
        order.OrderSource = string.IsNullOrWhiteSpace(order.OrderSource) ? "POS" : order.OrderSource;
        order.UpdatedAt = DateTime.UtcNow;
        // Lines are replaced wholesale because the request carries the full bill, not a delta, so
        // a line left out of the request is removed.
        order.Items.Clear();

        // Lines with zero or negative quantity are skipped, so a line sent with quantity 0 ends up
        // removed from the bill.
        foreach (var item in request.Items.Where(item => item.Quantity > 0))
        {
            // The product must exist, but its price is not used: UnitPrice comes from the request
            // line.
            var product = await _productRepository.GetByIdAsync(item.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Product {item.ProductId} not found.");

            // BuildLineNote keeps any source tags the client sent back (origin order, KOT token,
            // source), so lines merged from a QR order stay attributed after a resave.
            order.Items.Add(new TableOrderItem
            {
                ProductId = product.Id,
                ProductVariantId = item.ProductVariantId,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Note = BuildLineNote(
                    item.Note,
                    item.SourceOrderId,
                    item.SourceToken,
                    item.Source)
            });
        }

        if (order.DiningTable is not null)
        {
            // Status follows the rebuilt item list: with zero lines the table becomes Available
            // even though the order stays open, and with one or more lines it becomes Occupied.
            order.DiningTable.Status = order.Items.Count == 0
                ? DiningTableStatus.Available
                : DiningTableStatus.Occupied;
            order.DiningTable.UpdatedAt = DateTime.UtcNow;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(order, cancellationToken);

        return ToOrderDto(await _tableOrderRepository.GetActiveOrderAsync(
            tableCode,
            table.OutletId,
            cancellationToken)
            ?? throw new BusinessRuleException("Table order was not saved correctly."));
    }

    /// <summary>
    /// Resolves the table's pending QR order to its id and delegates to the id-based overload,
    /// which does the work inside the transaction runner.
    /// </summary>
    public async Task<TableOrderDto> AcceptExternalAsync(
        string tableCode,
        CancellationToken cancellationToken = default)
    {
        var pendingOrder = await _tableOrderRepository.GetPendingExternalOrderByTableCodeAsync(
            tableCode,
            cancellationToken)
            ?? throw new BusinessRuleException($"No active order found for table {tableCode}.");

        return await AcceptExternalAsync(pendingOrder.Id, cancellationToken);
    }

    public Task<TableOrderDto> AcceptExternalAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => AcceptExternalAsyncCore(orderId, cancellationToken),
            cancellationToken);
    }

    private async Task<TableOrderDto> AcceptExternalAsyncCore(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // The repository call decides the status transition first. When it returns false, this
        // method throws 'Order already handled' before loading or changing anything, so when two
        // counters accept at once only one goes on.
        var acceptedAtomically = await _tableOrderRepository.TryAcceptExternalOrderAsync(
            orderId,
            now,
            cancellationToken);
        if (!acceptedAtomically)
        {
            throw new BusinessRuleException(
                "This order was already accepted or rejected by another counter.",
                "Order already handled");
        }

        // The order is loaded only after the transition succeeds. It is then checked to be a QR
        // order and to have a usable shift for its outlet, with 0 passed when the table is not
        // loaded.
        var order = await _tableOrderRepository.GetOrderByIdAsync(orderId, cancellationToken)
            ?? throw new BusinessRuleException("Digital order was not found.", "Order unavailable");
        if (!IsQrOrder(order))
        {
            throw new BusinessRuleException("This order is not a digital menu order.", "No QR order");
        }
        await _shiftService.RequireUsableOpenShiftAsync(
            order.DiningTable?.OutletId ?? 0,
            cancellationToken);

        // RejectedAt is cleared so that the accepted order carries only one decision time.
        order.ExternalOrderStatus = QrStatusAccepted;
        order.AcceptedAt = now;
        order.RejectedAt = null;
        order.UpdatedAt = now;

        // The merge may close this order and move its lines onto the table's other open bill. It
        // saves on its own, and the save below persists the table status it sets at its end.
        await MergeAcceptedExternalOrderIntoTableBillAsync(order, now, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(order, cancellationToken);

        return ToOrderDto(order);
    }

    public async Task<TableOrderDto> RejectExternalAsync(
        string tableCode,
        CancellationToken cancellationToken = default)
    {
        var pendingOrder = await _tableOrderRepository.GetPendingExternalOrderByTableCodeAsync(
            tableCode,
            cancellationToken)
            ?? throw new BusinessRuleException($"No active order found for table {tableCode}.");

        return await RejectExternalAsync(pendingOrder.Id, cancellationToken);
    }

    public Task<TableOrderDto> RejectExternalAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => RejectExternalAsyncCore(orderId, cancellationToken),
            cancellationToken);
    }

    private async Task<TableOrderDto> RejectExternalAsyncCore(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // Same guard as acceptance: a false result means the order was already decided, and
        // nothing is changed.
        var rejectedAtomically = await _tableOrderRepository.TryRejectExternalOrderAsync(
            orderId,
            now,
            cancellationToken);
        if (!rejectedAtomically)
        {
            throw new BusinessRuleException(
                "This order was already accepted or rejected by another counter.",
                "Order already handled");
        }

        var order = await _tableOrderRepository.GetOrderByIdAsync(orderId, cancellationToken)
            ?? throw new BusinessRuleException("Digital order was not found.", "Order unavailable");

        order.ExternalOrderStatus = QrStatusRejected;
        order.RejectedAt = now;
        order.UpdatedAt = now;
        // A rejected QR order is closed at once, so it is no longer returned as the table's open
        // order.
        order.ClosedAt = now;

        if (order.DiningTable is not null)
        {
            // The table stays Occupied when the repository reports an active order for it, such as
            // a POS bill running alongside the rejected QR order; otherwise it becomes Available.
            if (await _tableOrderRepository.HasActiveOrderForTableAsync(
                order.DiningTableId,
                cancellationToken))
            {
                order.DiningTable.Status = DiningTableStatus.Occupied;
            }
            else
            {
                order.DiningTable.Status = DiningTableStatus.Available;
            }

            order.DiningTable.UpdatedAt = now;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(order, cancellationToken);

        return ToOrderDto(order);
    }

    public Task<TableOrderDto> MarkExternalFoodReadyAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => MarkExternalFoodReadyAsyncCore(orderId, cancellationToken),
            cancellationToken);
    }

    private async Task<TableOrderDto> MarkExternalFoodReadyAsyncCore(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // The repository call makes the move to Food Ready; per the error text, false covers an
        // order that is not accepted, already ready, or updated by another user.
        var updatedAtomically = await _tableOrderRepository.TryMarkExternalOrderFoodReadyAsync(
            orderId,
            now,
            cancellationToken);
        if (!updatedAtomically)
        {
            throw new BusinessRuleException(
                "This order is not accepted, is already ready, or was handled by another user.",
                "Order already updated");
        }

        var order = await _tableOrderRepository.GetOrderByIdAsync(orderId, cancellationToken)
            ?? throw new BusinessRuleException("Digital order was not found.", "Order unavailable");
        if (!IsQrOrder(order))
        {
            throw new BusinessRuleException("This order is not a digital menu order.", "No QR order");
        }

        order.ExternalOrderStatus = QrStatusFoodReady;
        order.UpdatedAt = now;

        if (order.DiningTable is not null)
        {
            // The table is set to Occupied regardless of its previous status.
            order.DiningTable.Status = DiningTableStatus.Occupied;
            order.DiningTable.UpdatedAt = now;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(order, cancellationToken);

        return ToOrderDto(order);
    }

    /// <summary>
    /// Folds an accepted QR order into another open bill on the same table, when the repository
    /// finds one, and closes the QR order.
    /// </summary>
    private async Task MergeAcceptedExternalOrderIntoTableBillAsync(
        TableOrder order,
        DateTime acceptedAt,
        CancellationToken cancellationToken)
    {
        // Without a loaded table, the order stays as its own bill and no table status is touched.
        if (order.DiningTable is null)
        {
            return;
        }

        var target = await _tableOrderRepository.GetMergeTargetOrderAsync(
            order.DiningTableId,
            order.Id,
            cancellationToken);

        // With no other bill to merge into, the accepted QR order itself stays open as the table's
        // bill.
        if (target is null)
        {
            order.DiningTable.Status = DiningTableStatus.Occupied;
            order.DiningTable.UpdatedAt = acceptedAt;
            return;
        }

        // Each QR line is tagged with this order's Id, token and Src:QR, then matched against
        // target lines by product, variant, source key and visible note. Because the source key
        // includes SrcId, untagged POS lines (key '::') never match. For example, QR order 42 with
        // token 17 has key '42:17:QR', so only target lines that came from that same order can
        // combine.
        foreach (var sourceItem in order.Items)
        {
            var taggedSourceNote = AddSourceMetadata(
                sourceItem.Note,
                order.Id,
                order.Token,
                QrOrderSource);
            var existingItem = target.Items.FirstOrDefault(item =>
                item.ProductId == sourceItem.ProductId
                && item.ProductVariantId == sourceItem.ProductVariantId
                && string.Equals(
                    SourceKey(item.Note),
                    SourceKey(taggedSourceNote),
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    CleanNote(item.Note),
                    CleanNote(sourceItem.Note),
                    StringComparison.OrdinalIgnoreCase));

            if (existingItem is null)
            {
                target.Items.Add(new TableOrderItem
                {
                    ProductId = sourceItem.ProductId,
                    ProductVariantId = sourceItem.ProductVariantId,
                    Quantity = sourceItem.Quantity,
                    UnitPrice = sourceItem.UnitPrice,
                    Note = AddSourceMetadata(
                        sourceItem.Note,
                        order.Id,
                        order.Token,
                        QrOrderSource)
                });
            }
            else
            {
                // A match adds the quantities (2 + 3 = 5) and takes the QR line's unit price for
                // the whole line.
                existingItem.Quantity += sourceItem.Quantity;
                existingItem.UnitPrice = sourceItem.UnitPrice;
            }
        }

        target.UpdatedAt = acceptedAt;
        target.OrderSource = string.IsNullOrWhiteSpace(target.OrderSource) ? "POS" : target.OrderSource;
        // The QR order is closed once its lines are on the target bill, so only the target remains
        // open.
        order.ClosedAt = acceptedAt;
        // Saved here so the target's snapshot, recorded next under the target's own token, shows
        // the merged lines; the caller saves again afterwards.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(target, cancellationToken);

        order.DiningTable.Status = DiningTableStatus.Occupied;
        order.DiningTable.UpdatedAt = acceptedAt;
    }

    public Task CloseAsync(
        string tableCode,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => CloseAsyncCore(tableCode, outletId, cancellationToken),
            cancellationToken);
    }

    private async Task CloseAsyncCore(
        string tableCode,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        // Closing a table with no open order returns quietly, so repeated closes do not fail.
        var order = await _tableOrderRepository.GetActiveOrderAsync(tableCode, outletId, cancellationToken);
        if (order is null)
        {
            return;
        }

        // The order is closed with its lines cleared, so the closed order keeps no items.
        order.ClosedAt = DateTime.UtcNow;
        order.UpdatedAt = DateTime.UtcNow;
        order.Items.Clear();

        if (order.DiningTable is not null)
        {
            // Unlike rejection, there is no check for other active orders here; the table is set
            // to Available directly.
            order.DiningTable.Status = DiningTableStatus.Available;
            order.DiningTable.UpdatedAt = DateTime.UtcNow;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(order, cancellationToken);
    }

    /// <summary>
    /// Called by SaveAsyncCore when no open order exists. It repeats the table lookup and shift
    /// check and reserves a KOT token, and it leaves service mode and assignment unset because the
    /// caller overwrites them from the request right after.
    /// </summary>
    private async Task<TableOrder> CreateOrderAsync(string tableCode, int? outletId, CancellationToken cancellationToken)
    {
        var table = await _tableOrderRepository.GetTableByCodeAsync(tableCode, outletId, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} not found.");
        await _shiftService.RequireUsableOpenShiftAsync(table.OutletId, cancellationToken);

        var now = DateTime.UtcNow;
        var operationToken = await ReserveKotNumberAsync(table.OutletId, cancellationToken);

        var order = new TableOrder
        {
            DiningTableId = table.Id,
            DiningTable = table,
            Token = operationToken,
            StartedAt = now,
            UpdatedAt = now
        };

        table.Status = DiningTableStatus.Reserved;
        table.UpdatedAt = now;

        await _tableOrderRepository.AddOrderAsync(order, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await RecordAsync(order, cancellationToken);
        return order;
    }

    /// <summary>
    /// Records a 'TableOrder' 'Snapshot' operation keyed by the order's KOT token and carrying the
    /// captured order state; callers ignore the returned id.
    /// </summary>
    private Task<Guid?> RecordAsync(TableOrder order, CancellationToken cancellationToken)
    {
        return _offlineOperationRecorder.RecordAsync(
            "TableOrder",
            "Snapshot",
            order.Token,
            OutletTableOrderSnapshotDto.Capture(order),
            cancellationToken);
    }

    private static DiningTableDto ToTableDto(DiningTable table)
    {
        // Picks one open order to summarise the table: new QR orders first, then POS-source
        // orders, then the earliest started. For example, with an open POS bill and a QR order in
        // status New, the QR order is the one shown.
        var order = table.Orders
            .Where(order => order.ClosedAt is null)
            .OrderBy(order => order.ExternalOrderStatus == QrStatusNew && IsQrOrder(order) ? 0 : 1)
            .ThenBy(order => order.OrderSource == "POS" ? 0 : 1)
            .ThenBy(order => order.StartedAt)
            .FirstOrDefault();

        // Status shows Occupied whenever the chosen order has lines, otherwise the stored table
        // status. GuestCount is the sum of line quantities. ElapsedMinutes is at least 1 for an
        // open order: after 30 seconds the cast gives 0 and Math.Max lifts it to 1. Each line's
        // source fields come from its note tags; otherwise a QR order falls back to its own Id,
        // token and 'QR', and any other order to null or empty.
        return new DiningTableDto
        {
            Id = table.Id,
            OutletId = table.OutletId,
            Code = table.Code,
            Section = table.Section,
            Status = order?.Items.Count > 0 ? DiningTableStatus.Occupied : table.Status,
            ActiveOrderId = order?.Id,
            GuestCount = order?.Items.Sum(item => item.Quantity) ?? 0,
            ElapsedMinutes = order is null
                ? 0
                : Math.Max(1, (int)(DateTime.UtcNow - order.StartedAt).TotalMinutes),
            Total = order?.Items.Sum(item => item.Quantity * item.UnitPrice) ?? 0,
            Token = order?.Token,
            HasQrOrder = order is not null && IsQrOrder(order),
            OrderSource = order?.OrderSource ?? "POS",
            ExternalOrderStatus = order?.ExternalOrderStatus ?? string.Empty,
            AcceptedAt = order?.AcceptedAt,
            RejectedAt = order?.RejectedAt,
            Items = order?.Items
                .Select(item => new TableOrderItemDto
                {
                    ProductId = item.ProductId,
                    ProductVariantId = item.ProductVariantId,
                    ProductName = item.Product?.Name ?? string.Empty,
                    VariantName = item.ProductVariant?.Name,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    AvailableStock = AvailableStockFor(item),
                    TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                    Note = CleanNote(item.Note),
                    SourceOrderId = SourceOrderId(item.Note)
                        ?? (order is not null && IsQrOrder(order) ? order.Id : null),
                    SourceToken = SourceToken(item.Note) is { Length: > 0 } sourceToken
                        ? sourceToken
                        : order is not null && IsQrOrder(order)
                            ? order.Token
                            : string.Empty,
                    Source = SourceLabel(item.Note) is { Length: > 0 } sourceLabel
                        ? sourceLabel
                        : order is not null && IsQrOrder(order) ? QrOrderSource : string.Empty
                })
                .ToList() ?? []
        };
    }

    private static TableOrderDto ToOrderDto(TableOrder order)
    {
        // OutletId and the outlet and table names fall back to 0 or empty when the table or outlet
        // is not loaded; the per-line source fields use the same tag-then-QR-order fallback as
        // ToTableDto.
        return new TableOrderDto
        {
            Id = order.Id,
            DiningTableId = order.DiningTableId,
            OutletId = order.DiningTable?.OutletId ?? 0,
            OutletName = order.DiningTable?.Outlet?.Name ?? string.Empty,
            TableCode = order.DiningTable?.Code ?? string.Empty,
            TableSection = order.DiningTable?.Section ?? string.Empty,
            Token = order.Token,
            CustomerId = order.CustomerId,
            ServiceMode = order.ServiceMode,
            AssignedTo = order.AssignedTo,
            AssignedRole = order.AssignedRole,
            AssignedStaffUserId = order.AssignedStaffUserId,
            AssignedStaffName = order.AssignedStaffName,
            Discount = order.Discount,
            Tax = order.Tax,
            AmountPaid = order.AmountPaid,
            IsSalesReturn = order.IsSalesReturn,
            OrderSource = order.OrderSource,
            ExternalOrderStatus = order.ExternalOrderStatus,
            AcceptedAt = order.AcceptedAt,
            RejectedAt = order.RejectedAt,
            StartedAt = order.StartedAt,
            Items = order.Items.Select(item => new TableOrderItemDto
            {
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = item.Product?.Name ?? string.Empty,
                VariantName = item.ProductVariant?.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                AvailableStock = AvailableStockFor(item),
                TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                Note = CleanNote(item.Note),
                SourceOrderId = SourceOrderId(item.Note) ?? (IsQrOrder(order) ? order.Id : null),
                SourceToken = SourceToken(item.Note).Length > 0 ? SourceToken(item.Note) : IsQrOrder(order) ? order.Token : string.Empty,
                Source = SourceLabel(item.Note).Length > 0 ? SourceLabel(item.Note) : IsQrOrder(order) ? QrOrderSource : string.Empty
            }).ToList()
        };
    }

    private static DigitalOrderQueueItemDto ToDigitalOrderQueueItemDto(TableOrder order)
    {
        // Closed orders with a blank external status are shown as 'Completed'. ItemCount and Total
        // sum quantity and quantity × unit price: 2 at 150 plus 1 at 80 gives ItemCount 3 and
        // Total 380.
        return new DigitalOrderQueueItemDto
        {
            Id = order.Id,
            OutletId = order.DiningTable?.OutletId ?? 0,
            TableCode = order.DiningTable?.Code ?? string.Empty,
            TableSection = order.DiningTable?.Section ?? string.Empty,
            Token = order.Token,
            OrderSource = order.OrderSource,
            ExternalOrderStatus = order.ClosedAt.HasValue && string.IsNullOrWhiteSpace(order.ExternalOrderStatus)
                ? "Completed"
                : order.ExternalOrderStatus,
            AssignedTo = order.AssignedTo,
            ItemCount = order.Items.Sum(item => item.Quantity),
            Total = order.Items.Sum(item => item.Quantity * item.UnitPrice),
            StartedAt = order.StartedAt,
            UpdatedAt = order.UpdatedAt,
            AcceptedAt = order.AcceptedAt,
            RejectedAt = order.RejectedAt,
            ClosedAt = order.ClosedAt,
            Items = order.Items
                .Select(item => new TableOrderItemDto
                {
                    ProductId = item.ProductId,
                    ProductVariantId = item.ProductVariantId,
                    ProductName = item.Product?.Name ?? string.Empty,
                    VariantName = item.ProductVariant?.Name,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    AvailableStock = AvailableStockFor(item),
                    TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                    Note = CleanNote(item.Note),
                    SourceOrderId = SourceOrderId(item.Note) ?? (IsQrOrder(order) ? order.Id : null),
                    SourceToken = SourceToken(item.Note).Length > 0
                        ? SourceToken(item.Note)
                        : IsQrOrder(order) ? order.Token : string.Empty,
                    Source = SourceLabel(item.Note).Length > 0
                        ? SourceLabel(item.Note)
                        : IsQrOrder(order) ? QrOrderSource : string.Empty
                })
                .ToList()
        };
    }

    private async Task<string> ReserveKotNumberAsync(int outletId, CancellationToken cancellationToken)
    {
        // Super admins ask for the next number with no tenant filter (null); every other user is
        // scoped to their ClientTenantId.
        var number = await _tableOrderRepository.GetNextKotNumberAsync(
            outletId,
            _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId,
            cancellationToken);

        // Reserve the exact offline number inside this local order operation.
        await _offlineOperationRecorder.RecordAsync(
            "Series",
            "ReserveKot",
            number,
            new OutletOfflineSeriesReservationDto
            {
                SeriesType = "KOT",
                LocalNumber = number,
                ReservedAtUtc = DateTime.UtcNow
            },
            cancellationToken);

        // The same string is both the key of the recorded reservation and the returned token, so
        // callers store exactly the number that was recorded.
        return number;
    }

    private static int AvailableStockFor(TableOrderItem item)
    {
        // Returns int.MaxValue when stock is not tracked: a variant with TrackStock off, or no
        // variant and a product with TrackStock off. A variant with tracking on counts as tracked
        // even if its product's flag is off.
        if (item.ProductVariant?.TrackStock == false ||
            (item.ProductVariant is null && item.Product?.TrackStock == false))
        {
            return int.MaxValue;
        }

        // Otherwise the line's own quantity is added back to stock, so stock 5 with 2 on the line
        // gives 7; if neither variant nor product is loaded, stock counts as 0.
        return (item.ProductVariant?.StockQuantity ?? item.Product?.StockQuantity ?? 0) + item.Quantity;
    }

    private static string BuildLineNote(
        string? note,
        int? sourceOrderId,
        string? sourceToken,
        string? source)
    {
        // Tags are added only when the client sent some source detail. In both branches a blank
        // note becomes 'Regular': the note '  no ice ' with SrcId 42 gives 'no ice | SrcId:42'.
        if (!string.IsNullOrWhiteSpace(sourceToken)
            || sourceOrderId.HasValue
            || !string.IsNullOrWhiteSpace(source))
        {
            return AddSourceMetadata(
                string.IsNullOrWhiteSpace(note) ? "Regular" : note.Trim(),
                sourceOrderId,
                sourceToken,
                source);
        }

        return string.IsNullOrWhiteSpace(note)
            ? "Regular"
            : note.Trim();
    }

    private static string AddSourceMetadata(
        string? note,
        int? sourceOrderId,
        string? sourceToken,
        string? source)
    {
        // Existing tags are stripped first, so tagging a note again replaces its tags instead of
        // stacking them; a note with no visible text becomes 'Regular'.
        var cleanNote = CleanNote(note);
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(cleanNote))
        {
            parts.Add(cleanNote);
        }

        if (sourceOrderId is not null)
        {
            parts.Add($"SrcId:{sourceOrderId.Value}");
        }

        if (!string.IsNullOrWhiteSpace(sourceToken))
        {
            parts.Add($"KOT:{sourceToken.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            parts.Add($"Src:{source.Trim()}");
        }

        // Parts are joined with ' | ' in a fixed order (note, SrcId, KOT, Src) and cut to 80
        // characters: a 70-character note plus ' | SrcId:42' is 81 characters long and loses its
        // last character.
        var metadataNote = string.Join(" | ", parts);
        return metadataNote.Length <= TableOrderItemNoteMaxLength
            ? metadataNote
            : metadataNote[..TableOrderItemNoteMaxLength];
    }

    private static string CleanNote(string? note)
    {
        // Drops each part tagged SrcId:, KOT: or Src: (case-insensitive) and joins the rest again.
        // 'Less salt | SrcId:42 | Src:QR' gives 'Less salt', and a null note, an empty note or one
        // made only of tags gives 'Regular'.
        var visibleParts = (note ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !part.StartsWith("SrcId:", StringComparison.OrdinalIgnoreCase)
                           && !part.StartsWith("KOT:", StringComparison.OrdinalIgnoreCase)
                           && !part.StartsWith("Src:", StringComparison.OrdinalIgnoreCase))
            .ToList();

        return visibleParts.Count == 0 ? "Regular" : string.Join(" | ", visibleParts);
    }

    private static int? SourceOrderId(string? note)
    {
        // A missing or non-numeric SrcId tag gives null.
        return int.TryParse(MetadataValue(note, "SrcId:"), out var sourceOrderId)
            ? sourceOrderId
            : null;
    }

    private static string SourceToken(string? note)
    {
        return MetadataValue(note, "KOT:") ?? string.Empty;
    }

    private static string SourceLabel(string? note)
    {
        return MetadataValue(note, "Src:") ?? string.Empty;
    }

    /// <summary>
    /// Builds the merge key from the three tags, and an untagged note gives '::': 'Regular |
    /// SrcId:42 | KOT:17 | Src:QR' gives '42:17:QR'.
    /// </summary>
    private static string SourceKey(string? note)
    {
        return $"{SourceOrderId(note)}:{SourceToken(note)}:{SourceLabel(note)}";
    }

    private static string? MetadataValue(string? note, string prefix)
    {
        // Finds the first '|'-separated part that starts with the prefix, ignoring case, and
        // returns the rest of that part trimmed, or null when no part matches. 'SrcId:42' does not
        // start with 'Src:', so the Src: and SrcId: lookups never pick up each other's tags.
        var metadataPart = (note ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(part => part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        return metadataPart?[prefix.Length..].Trim();
    }

    private static bool IsQrOrder(TableOrder order)
    {
        // An order counts as QR if its source is QR, if it is assigned to 'QR Menu', or if any
        // item note starts with 'QR', each compared case-insensitively.
        return string.Equals(order.OrderSource, QrOrderSource, StringComparison.OrdinalIgnoreCase)
               || string.Equals(order.AssignedTo, "QR Menu", StringComparison.OrdinalIgnoreCase)
               || order.Items.Any(item => item.Note.StartsWith(QrOrderSource, StringComparison.OrdinalIgnoreCase));
    }
}
