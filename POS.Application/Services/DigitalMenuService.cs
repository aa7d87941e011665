/*
 * Serves a customer-facing dine-in QR menu for an outlet and turns a guest's basket into a table
 * order. GetMenuAsync loads the outlet through the repository and picks one live dine-in menu by
 * date, weekday and time window. It returns only active, available products with their variants
 * and per-category counts. SubmitOrderAsync resolves the table, merges repeated basket lines and
 * creates the order, then checks, prices and adds each line. The unit of work saves once at the
 * end, so every line must first pass its checks; rejected input is raised as BusinessRuleException
 * with a message and a short title.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class DigitalMenuService : IDigitalMenuService
{
    private readonly IDigitalMenuRepository _digitalMenuRepository;
    private readonly IUnitOfWork _unitOfWork;

    /// <summary>
    /// Used both to filter which menus count as dine-in and to stamp every QR order.
    /// </summary>
    private const string ServiceMode = "Dine In";
    /// <summary>
    /// Starts both the order token and every item note, so QR-origin items are recognisable.
    /// </summary>
    private const string QrNotePrefix = "QR";
    private const string QrOrderSource = "QR";
    private const string QrStatusNew = "New";

    public DigitalMenuService(IDigitalMenuRepository digitalMenuRepository, IUnitOfWork unitOfWork)
    {
        _digitalMenuRepository = digitalMenuRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<DigitalMenuDto> GetMenuAsync(int outletId, string tableCode, CancellationToken cancellationToken = default)
    {
        // A null outlet from the repository is reported as an unavailable menu rather than a
        // missing record.
        var outlet = await _digitalMenuRepository.GetOutletMenuAsync(outletId, cancellationToken)
            ?? throw new BusinessRuleException("This digital menu is not available right now.", "Digital menu unavailable");

        var menu = SelectLiveMenu(outlet)
            ?? throw new BusinessRuleException("No active dine-in menu is published for this outlet.", "Menu not published");

        // The table code is optional when browsing: blank or null means no table, while a
        // non-blank code must match one of the outlet's tables, compared case-insensitively.
        var normalizedTableCode = Normalize(tableCode);
        var table = string.IsNullOrWhiteSpace(normalizedTableCode)
            ? null
            : outlet.DiningTables.FirstOrDefault(item => string.Equals(item.Code, normalizedTableCode, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(normalizedTableCode) && table == null)
        {
            throw new BusinessRuleException($"Table {normalizedTableCode} is not available for this outlet.", "Table unavailable");
        }

        // Inactive or missing products are dropped before mapping, and items the mapper marks
        // unavailable are dropped after, so the menu lists only orderable items sorted by
        // DisplayOrder, then name.
        var items = menu.Products
            .Where(menuProduct => menuProduct.Product is { IsActive: true })
            .OrderBy(menuProduct => menuProduct.DisplayOrder)
            .ThenBy(menuProduct => menuProduct.Product!.Name)
            .Select(ToMenuItemDto)
            .Where(item => item.IsAvailable)
            .ToList();

        return new DigitalMenuDto
        {
            OutletId = outlet.Id,
            OutletName = outlet.Name,
            OutletCode = outlet.Code,
            TableCode = table?.Code ?? normalizedTableCode,
            TableId = table?.Id,
            MenuName = menu.Name,
            ServiceMode = menu.ServiceMode,
            Categories = items
                .GroupBy(item => string.IsNullOrWhiteSpace(item.CategoryName) ? "Chef Special" : item.CategoryName)
                .OrderBy(group => group.Key)
                .Select(group => new DigitalMenuCategoryDto
                {
                    Name = group.Key,
                    ItemCount = group.Count()
                })
                .ToList(),
            Items = items
        };
    }

    public async Task<DigitalMenuOrderResultDto> SubmitOrderAsync(
        int outletId,
        DigitalMenuOrderRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // Unlike browsing, ordering requires a table, and the table is looked up through the
        // repository for this outlet.
        var tableCode = Normalize(request.TableCode);
        if (string.IsNullOrWhiteSpace(tableCode))
        {
            throw new BusinessRuleException("Table is required for QR ordering.", "Table required");
        }

        var table = await _digitalMenuRepository.GetTableAsync(outletId, tableCode, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} is not available for this outlet.", "Table unavailable");

        // Zero and negative quantities are discarded, and entries with the same product, variant
        // and trimmed note are summed; for example 2 × product 5 with note " spicy" and 1 ×
        // product 5 with "spicy" become one line of 3. Note keys compare case-sensitively here.
        var lines = request.Items
            .Where(item => item.Quantity > 0)
            .GroupBy(item => new
            {
                item.ProductId,
                item.ProductVariantId,
                Note = Normalize(item.Note)
            })
            .Select(group => new DigitalMenuOrderLineDto
            {
                ProductId = group.Key.ProductId,
                ProductVariantId = group.Key.ProductVariantId,
                Note = group.Key.Note,
                Quantity = group.Sum(item => item.Quantity)
            })
            .ToList();

        // The empty check runs after filtering, so a basket holding only zero quantities is
        // rejected too.
        if (lines.Count == 0)
        {
            throw new BusinessRuleException("Add at least one item before placing the order.", "Empty order");
        }

        var now = DateTime.UtcNow;
        var order = new TableOrder
        {
            DiningTableId = table.Id,
            DiningTable = table,
            Token = $"{QrNotePrefix}{Guid.NewGuid().ToString("N")[..30]}",
            ServiceMode = ServiceMode,
            AssignedTo = "QR Menu",
            AssignedRole = "Customer",
            OrderSource = QrOrderSource,
            ExternalOrderStatus = QrStatusNew,
            StartedAt = now,
            UpdatedAt = now
        };

        // The table is marked Occupied before the lines are validated; SaveChangesAsync is reached
        // only if every line passes.
        table.Status = DiningTableStatus.Occupied;
        table.UpdatedAt = now;
        await _digitalMenuRepository.AddOrderAsync(order, cancellationToken);

        foreach (var line in lines)
        {
            // Each line is re-read from the repository by outlet and product, so price and stock
            // come from current data rather than from what the guest's menu showed.
            var menuProduct = await _digitalMenuRepository.GetMenuProductAsync(outletId, line.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Selected item {line.ProductId} is no longer available.", "Item unavailable");

            var product = menuProduct.Product
                ?? throw new BusinessRuleException($"Selected item {line.ProductId} is no longer available.", "Item unavailable");

            // A requested variant must exist for this product; a line without a variant is checked
            // against product-level stock.
            var variant = line.ProductVariantId.HasValue
                ? await _digitalMenuRepository.GetVariantAsync(product.Id, line.ProductVariantId.Value, cancellationToken)
                    ?? throw new BusinessRuleException("Selected item variant is no longer available.", "Variant unavailable")
                : null;

            if (!HasStock(product, variant, line.Quantity))
            {
                throw new BusinessRuleException($"{DisplayName(product, variant)} does not have enough stock.", "Out of stock");
            }

            // A variant with a positive price wins; a null variant or a zero price falls back to
            // the menu's PriceOverride, then the product's own price.
            var unitPrice = variant?.SellingPrice > 0
                ? variant.SellingPrice
                : menuProduct.PriceOverride ?? product.SellingPrice;

            // The note carries the request-wide guest fields plus the line note, so two lines
            // differing only in note case build notes that match case-insensitively below and
            // merge into one item, taking the later line's unit price.
            var note = BuildQrNote(request, line);
            var existingItem = order.Items.FirstOrDefault(item =>
                item.ProductId == product.Id
                && item.ProductVariantId == variant?.Id
                && string.Equals(item.Note, note, StringComparison.OrdinalIgnoreCase));

            if (existingItem == null)
            {
                order.Items.Add(new TableOrderItem
                {
                    ProductId = product.Id,
                    ProductVariantId = variant?.Id,
                    Quantity = line.Quantity,
                    UnitPrice = unitPrice,
                    Note = note
                });
            }
            else
            {
                existingItem.Quantity += line.Quantity;
                existingItem.UnitPrice = unitPrice;
            }
        }

        var placedAt = DateTime.UtcNow;
        // Before saving, the QR source fields are set again and any accepted or rejected
        // timestamps are cleared, so the order is saved as a new, unreviewed QR order.
        order.AssignedTo = "QR Menu";
        order.AssignedRole = "Customer";
        order.OrderSource = QrOrderSource;
        order.ExternalOrderStatus = QrStatusNew;
        order.AcceptedAt = null;
        order.RejectedAt = null;
        order.ServiceMode = ServiceMode;
        order.UpdatedAt = placedAt;
        if (order.DiningTable != null)
        {
            order.DiningTable.Status = DiningTableStatus.OrderPlaced;
            order.DiningTable.UpdatedAt = placedAt;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // ItemCount is the total quantity, not the number of distinct items; Total is the sum of
        // quantity times unit price, e.g. 2 × 4.50 + 1 × 3.00 = 12.00.
        return new DigitalMenuOrderResultDto
        {
            TableOrderId = order.Id,
            TableCode = table.Code,
            Token = order.Token,
            ItemCount = order.Items.Sum(item => item.Quantity),
            Total = order.Items.Sum(item => item.Quantity * item.UnitPrice),
            PlacedAt = placedAt
        };
    }

    /// <summary>
    /// Live windows are checked against server local time, not UTC. Among live dine-in menus the
    /// lowest Priority wins, with ties broken by name.
    /// </summary>
    private static Menu? SelectLiveMenu(Outlet outlet)
    {
        var now = DateTime.Now;
        return outlet.Menus
            .Where(menu => string.Equals(menu.ServiceMode, ServiceMode, StringComparison.OrdinalIgnoreCase))
            .Where(menu => IsMenuLive(menu, now))
            .OrderBy(menu => menu.Priority)
            .ThenBy(menu => menu.Name)
            .FirstOrDefault();
    }

    /// <summary>
    /// ActiveFrom and ActiveTo compare by date only and are inclusive, so a menu ending today stays
    /// live all day.
    /// </summary>
    private static bool IsMenuLive(Menu menu, DateTime now)
    {
        if (menu.ActiveFrom.HasValue && now.Date < menu.ActiveFrom.Value.Date)
        {
            return false;
        }

        if (menu.ActiveTo.HasValue && now.Date > menu.ActiveTo.Value.Date)
        {
            return false;
        }

        // Days may be listed in full or as three-letter forms, e.g. "Mon, Tue" or "Monday";
        // matching uses the English DayOfWeek name and ignores case and surrounding spaces.
        if (!string.IsNullOrWhiteSpace(menu.ActiveDaysCsv))
        {
            var day = now.DayOfWeek.ToString();
            var shortDay = day[..3];
            var days = menu.ActiveDaysCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!days.Any(value =>
                    string.Equals(value, day, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, shortDay, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        return IsTimeAllowed(menu.ActiveStartTime, menu.ActiveEndTime, now.TimeOfDay);
    }

    private static bool IsTimeAllowed(string? startValue, string? endValue, TimeSpan now)
    {
        // If either bound is missing or unparsable, the menu has no time restriction.
        if (!TimeSpan.TryParse(startValue, out var start) || !TimeSpan.TryParse(endValue, out var end))
        {
            return true;
        }

        // Both bounds are inclusive. When start is after end the window crosses midnight: with
        // 22:00 to 02:00, 23:30 and 01:00 pass while 12:00 fails.
        if (start <= end)
        {
            return now >= start && now <= end;
        }

        return now >= start || now <= end;
    }

    private static DigitalMenuItemDto ToMenuItemDto(MenuProduct menuProduct)
    {
        var product = menuProduct.Product!;
        // Only active variants are shown, the default first, then by name. A variant with no
        // positive price shows the product price.
        var variants = product.Variants
            .Where(variant => variant.IsActive)
            .OrderByDescending(variant => variant.IsDefault)
            .ThenBy(variant => variant.Name)
            .Select(variant => new DigitalMenuVariantDto
            {
                ProductVariantId = variant.Id,
                Name = variant.Name,
                Price = variant.SellingPrice > 0 ? variant.SellingPrice : product.SellingPrice,
                TrackStock = variant.TrackStock,
                AvailableStock = variant.StockQuantity,
                IsAvailable = !variant.TrackStock || variant.StockQuantity > 0
            })
            .ToList();

        // The listed price is the menu override, else the first available variant's price (the
        // default if it is available), else the product price.
        var price = menuProduct.PriceOverride ?? variants.FirstOrDefault(variant => variant.IsAvailable)?.Price ?? product.SellingPrice;

        return new DigitalMenuItemDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            CategoryName = product.Category?.Name ?? "Chef Special",
            Description = string.IsNullOrWhiteSpace(product.BrandName) ? product.KitchenDepartment : product.BrandName,
            FoodType = product.FoodType,
            Price = price,
            TrackStock = product.TrackStock,
            AvailableStock = product.StockQuantity,
            IsAvailable = variants.Count > 0 ? variants.Any(variant => variant.IsAvailable) : !product.TrackStock || product.StockQuantity > 0,
            Variants = variants
        };
    }

    /// <summary>
    /// Stock must cover the whole requested quantity; an item with TrackStock off passes regardless
    /// of its quantity.
    /// </summary>
    private static bool HasStock(Product product, ProductVariant? variant, int quantity)
    {
        return variant != null
            ? !variant.TrackStock || variant.StockQuantity >= quantity
            : !product.TrackStock || product.StockQuantity >= quantity;
    }

    /// <summary>
    /// Builds a pipe-separated note, e.g. "QR | Order: no onions | Item: extra hot"; blank parts
    /// are skipped, so a bare line gives just "QR".
    /// </summary>
    private static string BuildQrNote(DigitalMenuOrderRequestDto request, DigitalMenuOrderLineDto line)
    {
        var parts = new List<string> { QrNotePrefix };
        if (!string.IsNullOrWhiteSpace(request.CustomerName))
        {
            parts.Add($"Guest: {request.CustomerName.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(request.CustomerPhone))
        {
            parts.Add($"Phone: {request.CustomerPhone.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(request.Note))
        {
            parts.Add($"Order: {request.Note.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(line.Note))
        {
            parts.Add($"Item: {line.Note.Trim()}");
        }

        return string.Join(" | ", parts);
    }

    private static string DisplayName(Product product, ProductVariant? variant)
    {
        // Used in stock errors so the guest sees which variant ran short, e.g. "Latte - Large".
        return variant == null ? product.Name : $"{product.Name} - {variant.Name}";
    }

    /// <summary>
    /// Null becomes the empty string, so callers can test blankness without null checks.
    /// </summary>
    private static string Normalize(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }
}
