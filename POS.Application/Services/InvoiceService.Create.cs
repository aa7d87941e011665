/*
 * Creates and saves one invoice or sales return from a checkout request, and returns the saved
 * invoice as a detail DTO. A repeated command id or an already replayed offline operation returns
 * the invoice it produced before. Otherwise the request is checked in a fixed order: outlet,
 * accounts, shift, customer, original invoice, coupon and GST setup. Lines are then priced, the
 * bill discount is spread over them and GST is split the same way BuildCheckoutQuoteAsync in the
 * counter checkout code does it. The invoice is saved first because its id and line ids are needed
 * for serial or batch allocation, stock movements and the offline operation record, which follow
 * with their own saves.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using POS.Shared.Utilities;

namespace POS.Application.Services;

public partial class InvoiceService : IInvoiceService
{
    /// <summary>
    /// Offline replays go through here as well as live bills; _replayContext decides the operation
    /// time, the invoice number, whether selling prices are re-checked and whether snapshot names
    /// come from the request.
    /// </summary>
    private async Task<InvoiceDetailDto> CreateAsyncCore(CreateInvoiceDto request, CancellationToken cancellationToken = default)
    {
        RequirePermission("pos.bill.create", "You do not have permission to create bills.");
        // The hash covers the command id and the whole request, so a repeated command can be
        // compared with the invoice it already created.
        var requestHash = BillingCommandIdentity.Hash(request.CommandId, request);
        // The lock is awaited before the lookup below, so the existing-invoice check runs under
        // it.
        await _invoiceRepository.LockClientCommandAsync(request.CommandId, cancellationToken);
        var existingByCommand = await _invoiceRepository.GetByClientCommandIdAsync(request.CommandId, cancellationToken);
        if (existingByCommand is not null)
        {
            // A null outlet on the stored invoice is compared as 0, so a non-super-admin gets it
            // back only if their OutletIds list contains 0.
            if (!_currentUser.IsSuperAdmin && !_currentUser.OutletIds.Contains(existingByCommand.OutletId ?? 0))
                throw new UnauthorizedAccessException("You do not have access to this invoice's outlet.");
            // The stored hash is checked against this request's hash before the earlier invoice is
            // returned instead of creating a second one.
            BillingCommandIdentity.Verify(existingByCommand.ClientCommandHash, requestHash);
            return existingByCommand.ToDetailDto();
        }
        // A replayed operation that already produced an invoice returns that invoice unchanged.
        if (_replayContext.OperationId is { } operationId)
        {
            var existingBySource = await _invoiceRepository.GetBySourceOperationIdAsync(operationId, cancellationToken);
            if (existingBySource is not null) return existingBySource.ToDetailDto();
        }
        if (request.IsSalesReturn)
            RequirePermission("pos.sales_return", "You do not have permission to process sales returns.");
        if (request.Items.Count == 0)
            throw new BusinessRuleException("Invoice must contain at least one item.");

        // A replay keeps the time the operation first happened, so CreatedAt and a defaulted
        // invoice date match the original checkout.
        var operationTimeUtc = _replayContext.OccurredAtUtc ?? DateTime.UtcNow;
        // An unset (default) InvoiceDate means the operation time.
        var invoiceDate = request.InvoiceDate == default ? operationTimeUtc : request.InvoiceDate;
        // Super admins start with no tenant and take the outlet's tenant at 277; other users keep
        // their own tenant.
        var tenantId = _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId;
        if (request.OutletId is null or <= 0)
            throw new BusinessRuleException("Select an outlet before saving the invoice.");
        var outlet = await _invoiceRepository.GetOutletAsync(request.OutletId.Value, cancellationToken);
        if (outlet is null)
            throw new BusinessRuleException("Selected outlet was not found.");
        if (!outlet.IsActive)
            throw new BusinessRuleException("Selected outlet is inactive.");
        if (!_currentUser.IsSuperAdmin && !CanAccessOutlet(outlet))
            throw new BusinessRuleException("Selected outlet does not belong to your client account.");
        tenantId ??= outlet.ClientTenantId;
        if (!tenantId.HasValue) throw new BusinessRuleException("The selected outlet is not assigned to a client account.");
        // Despite its name, outletId holds the tenant id here, not outlet.Id, and it is passed as
        // the tenant to the settings and accounting lookups.
        var outletId = tenantId.Value;
        var billingSettings = await _ownerAdminRepository.GetReceiptTemplateSettingsAsync(outlet.Id, outletId, cancellationToken);
        // Only split payments with a positive amount count as used methods; if none do but
        // AmountPaid is positive, the single PaymentMethod stands in, e.g. no split lines and
        // AmountPaid 500 by Cash gives [Cash].
        var paymentMethodsUsed = request.Payments
            .Where(payment => payment.Amount > 0)
            .Select(payment => payment.Method)
            .ToList();
        if (paymentMethodsUsed.Count == 0 && request.AmountPaid > 0)
            paymentMethodsUsed.Add(request.PaymentMethod);
        // Readiness is checked for the invoice date and the methods used, and all its errors are
        // joined into one message.
        var accountingReadiness = await BuildAccountingReadinessAsync(outletId, outlet.Id, invoiceDate, paymentMethodsUsed, cancellationToken);
        if (!accountingReadiness.IsReady)
            throw new BusinessRuleException("Accounts are not ready for this invoice: " + string.Join(" ", accountingReadiness.Errors));
        // A usable open shift for the outlet is required, and its id is stored on the invoice.
        var currentShift = await _shiftService.RequireUsableOpenShiftAsync(outlet.Id, cancellationToken);
        if (request.CustomerId is not null && await _customerRepository.GetByIdAsync(request.CustomerId.Value, cancellationToken) is null)
            throw new BusinessRuleException("Selected customer was not found for your client account.");
        var assignment = BillAssignmentDto.From(request.AssignedTo, request.AssignedRole, request.AssignedStaffUserId, request.AssignedStaffName);

        Invoice? originalInvoice = null;
        var previousReturns = new List<Invoice>();
        // A return that names its original invoice must come from the same outlet and must not
        // itself be a return; earlier returns are loaded so ValidateReturnQuantity can count what
        // was already returned. A return without an original invoice skips all of this.
        if (request.IsSalesReturn && request.OriginalInvoiceId is not null)
        {
            originalInvoice = await _invoiceRepository.GetByIdAsync(request.OriginalInvoiceId.Value, cancellationToken)
                ?? throw new BusinessRuleException("Original invoice was not found for this sales return.");

            if (originalInvoice.IsSalesReturn)
                throw new BusinessRuleException("A sales return cannot be created from another return invoice.");
            if (originalInvoice.OutletId != outlet.Id)
                throw new BusinessRuleException("Return must be processed from the original invoice outlet.");

            previousReturns = await _invoiceRepository.GetReturnsForOriginalInvoiceAsync(originalInvoice.Id, cancellationToken);
        }

        // A replay must reuse the number reserved offline, and a blank one stops the replay before
        // anything is written; a live bill takes the outlet's next number.
        var invoiceNumber = _replayContext.IsReplay
            ? _replayContext.ReservedDocumentNumber
            : await _invoiceRepository.GetNextInvoiceNumberAsync(outlet.Id, tenantId, cancellationToken);
        if (_replayContext.IsReplay)
        {
            if (string.IsNullOrWhiteSpace(invoiceNumber))
                throw new BusinessRuleException("The offline invoice is missing its reserved invoice number.", "Offline invoice number missing");
            await _invoiceRepository.RegisterReplayedInvoiceNumberAsync(outlet.Id, tenantId, invoiceNumber, cancellationToken);
        }
        // Line discounts come off first. The bargain discount is clamped to 0 through the
        // subtotal, and the requested discount to what remains, e.g. subtotal 1000, bargain 1200
        // and discount 50 give bargain 1000 and discount 0.
        var merchandiseSubTotal = request.Items.Sum(item => (item.UnitPrice * item.Quantity) - item.Discount);
        var bargainDiscountTotal = Math.Min(Math.Max(0, request.BargainDiscount), merchandiseSubTotal);
        var couponDiscountTotal = Math.Min(Math.Max(0, request.Discount), merchandiseSubTotal - bargainDiscountTotal);
        var redemptionItems = new List<CouponRedemptionItemDto>();
        // Every product is loaded here, so an unknown product throws before a coupon is priced.
        foreach (var requestItem in request.Items)
        {
            var quoteProduct = await _productRepository.GetByIdAsync(requestItem.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Product {requestItem.ProductId} not found.");
            redemptionItems.Add(new CouponRedemptionItemDto
            {
                ProductId = requestItem.ProductId,
                CategoryId = quoteProduct.CategoryId,
                LineSubTotal = (requestItem.UnitPrice * requestItem.Quantity) - requestItem.Discount
            });
        }
        // A non-blank code that the owner-admin quote refuses throws inside
        // GetActiveCouponForUpdateAsync. A found coupon replaces the requested discount: its
        // quoted discount is used when positive, otherwise CalculateCouponDiscount prices it, and
        // the result is clamped after the bargain discount.
        if (await GetActiveCouponForUpdateAsync(request.CouponCode, outlet.Id, request.CustomerId, redemptionItems, cancellationToken) is { } coupon)
        {
            couponDiscountTotal = coupon.QuotedDiscount > 0
                ? coupon.QuotedDiscount
                : CalculateCouponDiscount(coupon, merchandiseSubTotal);
            couponDiscountTotal = Math.Min(Math.Max(0, couponDiscountTotal), merchandiseSubTotal - bargainDiscountTotal);
            request.CouponName = coupon.Name;
        }
        var discountTotal = couponDiscountTotal + bargainDiscountTotal;
        // For a super admin the tax owner is the outlet's tenant, which may be null; then the
        // period-lock check is skipped and the tax profile is read for a null owner.
        var taxOwnerId = _currentUser.IsSuperAdmin ? (int?)outlet.ClientTenantId : tenantId;
        if (taxOwnerId is int clientTenantId && await _gstComplianceRepository.IsLockedAsync(clientTenantId, invoiceDate, cancellationToken))
            throw new BusinessRuleException("This GST period is locked or filed. Post the transaction in an open period or create a controlled adjustment.");
        var gstBilling = await _ownerAdminRepository.GetClientTaxProfileAsync(taxOwnerId, cancellationToken);
        var gstEnabled = gstBilling.IsGstRegistered;
        // Rules and amendments are read only for a GST-registered supplier. Amendments are sorted
        // newest first with the higher Id winning ties, so FirstOrDefault picks the latest one
        // that applies. Dates are not filtered here because AmendmentApplies checks them against
        // the invoice date.
        var allTaxRules = gstEnabled ? await _ownerAdminRepository.GetTaxRulesAsync(taxOwnerId, cancellationToken) : [];
        var taxRules = gstEnabled ? allTaxRules.Where(rule => rule.IsActive).ToList() : [];
        var gstAmendments = gstEnabled
            ? (await _ownerAdminRepository.GetGstAmendmentsAsync(taxOwnerId, cancellationToken))
                .Where(x => x.IsActive)
                .OrderByDescending(x => x.EffectiveFrom)
                .ThenByDescending(x => x.Id)
                .ToList()
            : [];
        var customer = request.CustomerId is null
            ? null
            : await _customerRepository.GetByIdAsync(request.CustomerId.Value, cancellationToken);
        // The customer's GSTIN is trimmed and upper-cased, and it stays empty for a non-GST
        // supplier.
        var customerGstin = gstEnabled ? customer?.Gstin?.Trim().ToUpperInvariant() ?? string.Empty : string.Empty;
        // Place of supply falls back from the customer's place of supply to their billing state,
        // then to the supplier and outlet states.
        var placeOfSupplyText = gstEnabled ? FirstNonBlank(customer?.PlaceOfSupply, customer?.BillingState, gstBilling.State, outlet.State) : string.Empty;
        var customerLegalName = gstEnabled ? FirstNonBlank(customer?.LegalName, customer?.Name) : string.Empty;
        var supplierStateText = FirstNonBlank(gstBilling.State, outlet.State);
        // The supplier state comes from the GSTIN when it resolves, else from the supplier or
        // outlet state name; a GST supplier with neither cannot invoice.
        var supplierStateCode = gstEnabled
            ? GstStateResolver.FromGstin(gstBilling.Gstin) ?? GstStateResolver.ResolveCode(supplierStateText)
            : null;
        if (gstEnabled && supplierStateCode is null)
            throw new BusinessRuleException("Configure a valid supplier GSTIN or supplier state before creating GST invoices.");
        var gstinStateCode = GstStateResolver.FromGstin(customerGstin);
        var customerStateText = FirstNonBlank(customer?.PlaceOfSupply, customer?.BillingState);
        var resolvedCustomerStateCode = GstStateResolver.ResolveCode(customerStateText);
        // A customer state that was given must resolve, and when a GSTIN state is also known the
        // two must agree.
        if (gstEnabled && !string.IsNullOrWhiteSpace(customerStateText) && resolvedCustomerStateCode is null)
            throw new BusinessRuleException("Select a valid Indian state/UT for the customer's place of supply.");
        if (gstinStateCode is not null && resolvedCustomerStateCode is not null && gstinStateCode != resolvedCustomerStateCode)
            throw new BusinessRuleException("The customer's GSTIN state code does not match the configured place of supply.");
        // The place-of-supply code prefers the GSTIN state, then the customer's state, then the
        // supplier's own state, e.g. a customer with no GSTIN or state is billed as intra-state.
        var placeOfSupplyCode = gstEnabled
            ? gstinStateCode ?? resolvedCustomerStateCode ?? supplierStateCode
            : null;
        if (gstEnabled && !string.IsNullOrWhiteSpace(customerGstin) && gstinStateCode is null)
            throw new BusinessRuleException("The customer's GSTIN contains an unsupported state code.");
        // The stored place-of-supply text is replaced by the resolver's name for the chosen code,
        // so text and code agree.
        if (placeOfSupplyCode is not null) placeOfSupplyText = GstStateResolver.Name(placeOfSupplyCode);
        var customerRegistrationType = customer?.GstRegistrationType ?? string.Empty;
        var isSez = string.Equals(customerRegistrationType, "SEZ", StringComparison.OrdinalIgnoreCase);
        // An SEZ customer or a place of supply outside the supplier's state is Inter-State;
        // everything else, non-GST bills included, is Intra-State.
        var supplyType = gstEnabled && placeOfSupplyCode is not null && supplierStateCode is not null
            ? (isSez || placeOfSupplyCode != supplierStateCode ? "Inter-State" : "Intra-State")
            : "Intra-State";
        var documentType = !gstEnabled ? "Non-GST"
            : request.IsSalesReturn ? "Credit Note"
            : string.IsNullOrWhiteSpace(customerGstin) ? "B2C" : "B2B";

        // Tax starts from the request but is replaced by the sum of line taxes at 560. The coupon
        // code and name are kept whenever the combined discount is positive, bargain discount
        // included.
        var invoice = new Invoice
        {
            ClientCommandId = request.CommandId,
            ClientCommandHash = requestHash,
            SourceOperationId = _replayContext.OperationId,
            InvoiceNumber = invoiceNumber,
            ClientTenantId = taxOwnerId,
            OutletId = outlet.Id,
            ShiftSessionId = currentShift.Id,
            CustomerId = request.CustomerId,
            ServiceMode = string.IsNullOrWhiteSpace(request.ServiceMode) ? "Counter Sale" : request.ServiceMode,
            AssignedTo = assignment.AssignedTo,
            AssignedRole = assignment.AssignedRole,
            AssignedStaffUserId = assignment.AssignedStaffUserId,
            AssignedStaffName = assignment.AssignedStaffName,
            InvoiceDate = invoiceDate,
            IsSalesReturn = request.IsSalesReturn,
            OriginalInvoiceId = request.IsSalesReturn ? originalInvoice?.Id : null,
            OriginalInvoiceNumber = request.IsSalesReturn ? originalInvoice?.InvoiceNumber : null,
            Discount = discountTotal,
            BargainDiscount = bargainDiscountTotal,
            CouponCode = string.IsNullOrWhiteSpace(request.CouponCode) || discountTotal <= 0
                ? null
                : request.CouponCode.Trim().ToUpperInvariant(),
            CouponName = string.IsNullOrWhiteSpace(request.CouponName) || discountTotal <= 0
                ? null
                : request.CouponName.Trim(),
            CustomerGstin = customerGstin,
            CustomerLegalName = customerLegalName,
            PlaceOfSupply = placeOfSupplyText,
            SupplierStateCode = supplierStateCode ?? string.Empty,
            PlaceOfSupplyStateCode = placeOfSupplyCode ?? string.Empty,
            GstSchemaVersion = 2,
            GstDocumentType = documentType,
            GstSupplyType = supplyType,
            Tax = request.Tax,
            CreatedAt = operationTimeUtc
        };

        // Products are loaded again per line; unlike the counter quote, an unknown variant throws
        // instead of skipping the line.
        foreach (var item in request.Items)
        {
            var product = await _productRepository.GetByIdAsync(item.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Product {item.ProductId} not found.");

            var variant = item.ProductVariantId is null
                ? null
                : product.Variants.FirstOrDefault(v => v.Id == item.ProductVariantId);
            if (item.ProductVariantId is not null && variant is null)
                throw new BusinessRuleException($"Variant {item.ProductVariantId} not found for {product.Name}.");

            var trackStock = variant?.TrackStock ?? product.TrackStock;
            // Live bills that carry an expected total must charge the current price, worked out as
            // in the counter quote: the variant price when above zero, else the product price.
            // Replays skip this because their prices were confirmed offline.
            if (!_replayContext.IsReplay && request.ExpectedGrandTotal.HasValue &&
                item.UnitPrice != (variant?.SellingPrice > 0 ? variant.SellingPrice : product.SellingPrice))
            {
                throw new BusinessRuleException("A selling price changed. Refresh checkout before collecting payment.");
            }

            var currentStock = await _stockMovementRepository.GetBalanceAsync(outlet.Id, product.Id, variant?.Id, cancellationToken);
            var itemName = variant is null ? product.Name : $"{product.Name} - {variant.Name}";
            if (originalInvoice is not null)
                ValidateReturnQuantity(originalInvoice, previousReturns, item, itemName);

            // Returns add stock back, so only sales are checked against the balance.
            if (!request.IsSalesReturn && trackStock && currentStock < item.Quantity)
                throw new BusinessRuleException($"Insufficient stock for {itemName}.");

            if (gstEnabled && gstBilling.RequireHsnForGstBilling && string.IsNullOrWhiteSpace(product.HsnCode))
                throw new BusinessRuleException($"Map HSN/GST for {itemName} before creating a GST invoice, or change the client GST billing policy to allow mapping later.");
            product.UpdatedAt = DateTime.UtcNow;
            _productRepository.Update(product);

            var lineSubTotal = item.UnitPrice * item.Quantity - item.Discount;
            // A return line copies its rates, HSN, GST type, tax rule, names and commission from
            // the first original line with the same product and variant.
            var originalItem = request.IsSalesReturn && originalInvoice is not null
                ? originalInvoice.Items.FirstOrDefault(sale =>
                    sale.ProductId == item.ProductId && sale.ProductVariantId == item.ProductVariantId)
                : null;
            var productName = originalItem?.ProductNameSnapshot;
            var variantName = originalItem?.VariantNameSnapshot;
            var receiptItemName = originalItem?.ReceiptItemNameSnapshot;
            // Names come from the original sale line first, then from the request's snapshot on a
            // replay, then from current product data, so a renamed product keeps its replayed or
            // original name.
            if (string.IsNullOrWhiteSpace(productName))
                productName = _replayContext.IsReplay && !string.IsNullOrWhiteSpace(item.ProductNameSnapshot)
                    ? item.ProductNameSnapshot.Trim() : product.Name.Trim();
            if (string.IsNullOrWhiteSpace(variantName))
                variantName = _replayContext.IsReplay && !string.IsNullOrWhiteSpace(item.VariantNameSnapshot)
                    ? item.VariantNameSnapshot.Trim() : variant?.Name.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(receiptItemName))
            {
                if (_replayContext.IsReplay && !string.IsNullOrWhiteSpace(item.ReceiptItemNameSnapshot))
                {
                    receiptItemName = item.ReceiptItemNameSnapshot.Trim();
                }
                else
                {
                    // The receipt name is built from the receipt template settings loaded at 280.
                    receiptItemName = ProductDisplayNameFormatter.Format(
                        billingSettings.ProductNameTemplate,
                        productName,
                        variantName,
                        product.FoodType,
                        product.BrandName,
                        product.Category?.Name,
                        product.ProductCode);
                }
            }
            // Writing the resolved names back onto the request means the request recorded at 659
            // carries them for any later replay.
            item.ProductNameSnapshot = productName;
            item.VariantNameSnapshot = variantName;
            item.ReceiptItemNameSnapshot = receiptItemName;
            // Amendments apply only to new sale lines, matched on the invoice date and the
            // product's HSN code.
            var applicableAmendment = originalItem is null
                ? gstAmendments.FirstOrDefault(x => AmendmentApplies(x, invoiceDate, product.HsnCode))
                : null;
            var lineTaxRate = !gstEnabled
                ? 0m
                : originalItem is not null
                    ? originalItem.TaxRate
                    : applicableAmendment?.GstPercent ?? product.TaxRate;
            var lineCessRate = !gstEnabled
                ? 0m
                : originalItem is not null
                    ? originalItem.CessRate
                    : applicableAmendment?.CessPercent ?? product.CessRate;
            // The tax rule is looked up only for new lines and only for the line's final rates, so
            // an amendment's rates pick the rule that carries them.
            var taxRule = originalItem is null
                ? taxRules.FirstOrDefault(rule => TaxRuleApplies(rule, lineTaxRate, lineCessRate, invoiceDate))
                : null;
            var commissionPercent = request.IsSalesReturn && originalInvoice is not null
                ? originalInvoice.Items.FirstOrDefault(sale => sale.ProductId == item.ProductId &&
                    sale.ProductVariantId == item.ProductVariantId)?.SalesCommissionPercent ?? product.SalesCommissionPercent
                : product.SalesCommissionPercent;

            // The unit cost is the variant's purchase price when above zero, else the product's.
            // The tax rule id prefers the original line, then the amendment's activated rule, then
            // the matched rule. TaxAmount stays zero until ApplyGstComponents runs at 557.
            invoice.Items.Add(new InvoiceItem
            {
                ProductId = product.Id,
                ProductVariantId = variant?.Id,
                ProductNameSnapshot = productName,
                VariantNameSnapshot = variantName,
                ReceiptItemNameSnapshot = receiptItemName,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                UnitCost = variant?.PurchasePrice > 0 ? variant.PurchasePrice : product.PurchasePrice,
                Discount = item.Discount,
                HsnCode = originalItem?.HsnCode ?? product.HsnCode,
                GstType = originalItem?.GstType ?? ResolveInvoiceGstType(
                    gstEnabled,
                    supplyType,
                    applicableAmendment?.GstType ?? product.GstType),
                TaxRuleId = originalItem?.TaxRuleId ?? applicableAmendment?.ActivatedTaxRuleId ?? taxRule?.Id,
                TaxRuleVersion = originalItem?.TaxRuleVersion ?? taxRule?.Version ?? 0,
                TaxRuleName = originalItem?.TaxRuleName ?? taxRule?.Name ?? "Manual GST treatment",
                TaxRate = lineTaxRate,
                CessRate = lineCessRate,
                TaxAmount = 0, // provisional, settled few lines below after invoice-level discount allocation
                LineTotal = lineSubTotal,
                SalesCommissionPercent = commissionPercent
            });
        }

        invoice.SubTotal = invoice.Items.Sum(x => x.LineTotal);
        var allocatedInvoiceDiscount = 0m;
        var invoiceItems = invoice.Items.ToList();
        for (int index = 0; index < invoiceItems.Count; index++)
        {
            var item = invoiceItems[index];
            var itemDiscount = invoice.SubTotal <= 0 || invoice.Discount <= 0 ? 0m
                : index == invoiceItems.Count - 1 ? invoice.Discount - allocatedInvoiceDiscount
                : Math.Round(invoice.Discount * item.LineTotal / invoice.SubTotal, 2);
            itemDiscount = Math.Min(Math.Max(0, itemDiscount), item.LineTotal);
            allocatedInvoiceDiscount += itemDiscount;
            // Commission and GST are both worked out on the line after its share of the bill
            // discount.
            item.CommissionEligibleAmount = Math.Max(0, item.LineTotal - itemDiscount);
            item.TaxableAmount = item.CommissionEligibleAmount;
            ApplyGstComponents(item, gstEnabled);
            item.SalesCommissionAmount = Math.Round(item.CommissionEligibleAmount * item.SalesCommissionPercent / 100m, 2);
        }
        invoice.Tax = invoice.Items.Sum(x => x.TaxAmount);
        invoice.CgstAmount = invoice.Items.Sum(x => x.CgstAmount);
        invoice.SgstAmount = invoice.Items.Sum(x => x.SgstAmount);
        invoice.UtgstAmount = invoice.Items.Sum(x => x.UtgstAmount);
        invoice.IgstAmount = invoice.Items.Sum(x => x.IgstAmount);
        invoice.CessAmount = invoice.Items.Sum(x => x.CessAmount);
        // A discount larger than the subtotal cannot make the pre-tax amount negative.
        invoice.GrandTotal = Math.Max(0, invoice.SubTotal - invoice.Discount) + invoice.Tax;
        // The expected total is compared exactly; on a replay a mismatch keeps the offline
        // operation for repair instead of saving different figures.
        if (request.ExpectedGrandTotal.HasValue && request.ExpectedGrandTotal.Value != invoice.GrandTotal)
            throw new BusinessRuleException(_replayContext.IsReplay
                ? "The replayed invoice total differs from the confirmed source checkout. Retain the operation and repair its pricing/tax configuration before retrying."
                : "The bill total changed. Refresh checkout before collecting payment.");
        // A return settles with its refund amount when positive, else AmountPaid, and with
        // RefundMethod before PaymentMethod.
        var settledAmount = request.IsSalesReturn && request.RefundAmount > 0
            ? request.RefundAmount
            : request.AmountPaid;
        var settlementMethod = request.IsSalesReturn ? request.RefundMethod ?? request.PaymentMethod : request.PaymentMethod;
        var paymentLines = BuildPaymentLines(request.Payments, settledAmount, settlementMethod, invoice.GrandTotal, operationTimeUtc);
        var settledTotal = paymentLines.Sum(payment => payment.Amount);
        // An unpaid remainder on a sale is credit and needs a registered customer. Open credit
        // sums each earlier non-return invoice's total less payments and receivable allocations,
        // floored at zero. A limit of zero means no limit; otherwise limit 5000, open 4200 and
        // this bill 1000 give 5200 and fail with 800 available.
        var outstandingCredit = Math.Max(0, invoice.GrandTotal - settledTotal);
        if (!request.IsSalesReturn && outstandingCredit > 0)
        {
            if (customer is null)
                throw new BusinessRuleException("Select a registered customer before saving a credit sale.");
            var openCustomerCredit = customer.Invoices
                .Where(x => !x.IsSalesReturn)
                .Sum(x => Math.Max(0, x.GrandTotal
                    - x.Payments.Sum(p => p.Amount)
                    - x.ReceivableAllocations.Sum(a => a.Amount)));
            if (customer.CreditLimit > 0 && openCustomerCredit + outstandingCredit > customer.CreditLimit)
                throw new BusinessRuleException($"Credit limit exceeded. Available credit is ₹{Math.Max(0, customer.CreditLimit - openCustomerCredit):N2}; this invoice needs ₹{outstandingCredit:N2}.");
        }
        // Zero settled is Unpaid, less than the grand total is Partial, and anything else is Paid.
        invoice.PaymentStatus = settledTotal <= 0 ? PaymentStatus.Unpaid
            : settledTotal < invoice.GrandTotal ? PaymentStatus.Partial : PaymentStatus.Paid;
        // A return records what was settled as its refund, taking the method from the first
        // payment line and the reference from the request or the first payment line that has one.
        if (invoice.IsSalesReturn)
        {
            invoice.RefundAmount = settledTotal;
            invoice.RefundMethod = paymentLines.FirstOrDefault()?.Method ?? request.RefundMethod;
            invoice.RefundReferenceNumber = string.IsNullOrWhiteSpace(request.RefundReferenceNumber)
                ? paymentLines.FirstOrDefault(payment => !string.IsNullOrWhiteSpace(payment.ReferenceNumber))?.ReferenceNumber
                : request.RefundReferenceNumber.Trim();
            invoice.RefundStatus = SettlementStatus(settledTotal, invoice.GrandTotal, "Refunded");
        }
        if (paymentLines.Any())
            foreach (var payment in paymentLines)
                invoice.Payments.Add(payment);
        
        // Save invoice and items
        await _invoiceRepository.AddAsync(invoice, cancellationToken);
        // This first save gives the invoice and its lines the ids that allocation, stock movements
        // and the offline record below use.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Create stock movements as individual records, not quantity increments.
        await _stockMovementRepository.LockItemsAsync(
            outlet.Id,
            invoice.Items.Select(x => (x.ProductId, x.ProductVariantId)),
            cancellationToken);
        // Pairing line index with request.Items[index] relies on invoice.Items enumerating in the
        // order lines were added at 517.
        for (var index = 0; index < invoice.Items.Count; index++)
        {
            var line = invoice.Items.ElementAt(index);
            var sourceItem = request.Items[index];
            var product = await _productRepository.GetByIdAsync(line.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Product {line.ProductId} not found.");
            // Serial or batch lines need the tenant feature and a sell or return permission that
            // matches the invoice's direction before units are allocated with the request's serial
            // numbers.
            if (product.TrackingMode is "Serial" or "Batch")
            {
                var featureCode = product.TrackingMode == "Serial" ? "SERIAL_IMEI" : "BATCH_EXPIRY";
                if (!await _tenantFeatureRepository.IsEnabledAsync(invoice.ClientTenantId, featureCode, cancellationToken))
                    throw new UnauthorizedAccessException($"The {product.TrackingMode.ToLowerInvariant()} inventory module is not enabled for this business.");
                var trackingPermission = product.TrackingMode == "Serial"
                    ? invoice.IsSalesReturn ? "retail.serial.return" : "retail.serial.sell"
                    : invoice.IsSalesReturn ? "retail.batch.return" : "retail.batch.sell";
                RequirePermission(trackingPermission, $"Your role cannot {(invoice.IsSalesReturn ? "return" : "sell")} {product.TrackingMode.ToLowerInvariant()}-tracked stock.");
                await _retailInventoryRepository.AllocateAsync(
                    invoice.ClientTenantId, invoice.OutletId!.Value, line.Id, invoice.OriginalInvoiceId,
                    line.ProductId, line.ProductVariantId, product.TrackingMode, line.Quantity,
                    invoice.IsSalesReturn, product.WarrantyMonths, sourceItem.SerialNumbers, cancellationToken);
            }
        }
        // A movement is written only for stock-tracked lines; a line whose product can't be
        // reloaded counts as tracked. Quantity stays positive and MovementType tells a sale from a
        // return.
        foreach (var line in invoice.Items)
        {
            var product = await _productRepository.GetByIdAsync(line.ProductId, cancellationToken);
            var variant = line.ProductVariantId is null || product is null ? null
                : product.Variants.FirstOrDefault(v => v.Id == line.ProductVariantId);
            if (!(variant?.TrackStock ?? product?.TrackStock ?? true)) continue;
            await _stockMovementRepository.AddAsync(new StockMovement
            {
                ClientTenantId = invoice.ClientTenantId,
                OutletId = invoice.OutletId,
                ProductId = line.ProductId,
                ProductVariantId = line.ProductVariantId,
                MovementType = invoice.IsSalesReturn ? StockMovementType.Return : StockMovementType.Sale,
                Quantity = line.Quantity,
                ReferenceType = ReferenceType.Sale,
                ReferenceId = invoice.Id,
                Reason = invoice.IsSalesReturn ? $"Sales return {invoice.InvoiceNumber}" : $"Invoice {invoice.InvoiceNumber}",
                CreatedAt = operationTimeUtc
            }, cancellationToken);
        }
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The coupon is marked redeemed only after the stock save, and only when a code was kept
        // and the discount is positive.
        if (!string.IsNullOrWhiteSpace(invoice.CouponCode) && invoice.Discount > 0)
            await _ownerAdminRepository.MarkCouponRedeemedAsync(invoice.CouponCode, outlet.Id, cancellationToken);
        // When the recorder returns an operation id, it is saved on the invoice, so a later replay
        // of the same operation is answered by the lookup at 257.
        var activity = await _offlineOperationRecorder.RecordAsync("Invoice", "Create", invoice.InvoiceNumber,
            new OutletOfflineInvoiceOperationDto
            {
                Request = request, LocalInvoiceId = invoice.Id, LocalInvoiceNumber = invoice.InvoiceNumber,
                SavedAtUtc = operationTimeUtc
            }, cancellationToken);
        if (activity.HasValue)
        {
            invoice.SourceOperationId = activity.Value;
            _invoiceRepository.Update(invoice);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
        // The invoice is read back so the returned detail reflects what was stored.
        var saved = await _invoiceRepository.GetByIdAsync(invoice.Id, cancellationToken);
        return saved?.ToDetailDto() ?? throw new BusinessRuleException("Invoice was not saved correctly.");
    }
}
