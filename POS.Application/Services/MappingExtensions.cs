/*
 * Converts loaded domain entities (categories, customers, products and invoices) into shared DTOs
 * by copying scalar fields and working out counts, totals, orderings and display fallbacks from
 * the entity's navigation properties. Each method only reads the entity passed in and what is
 * already attached to it, so the caller decides which related data is present. A missing reference
 * navigation turns into null or an empty string, while a null collection makes the mapping throw.
 * The methods share no state and can be called in any order. The two invoice mappings compute
 * their header values the same way and differ only in what they add.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Services;

/// <summary>
/// Internal, so these extension methods can be called only from code in this assembly. Every method
/// takes the entity as `this` and builds a new DTO on each call, so results are snapshots and are
/// not updated when the entity changes later.
/// </summary>
internal static class MappingExtensions
{
    /// <summary>
    /// Outlet and parent category are optional, and the null-conditional reads leave OutletName and
    /// ParentCategoryName null rather than empty when they are absent, unlike the invoice mappings,
    /// which fall back to empty strings. The two counts include only active children: for example,
    /// five loaded products with two inactive give ProductCount 3. Both counts come from whatever
    /// the Products and SubCategories collections hold when this runs.
    /// </summary>
    public static CategoryDto ToDto(this Category category)
    {
        // The counts are evaluated in memory over the navigation collections every time a DTO is
        // built, so mapping a long list of categories repeats this work for each one.
        return new CategoryDto
        {
            ImageSha256 = category.ImageSha256,
            Id = category.Id,
            ClientTenantId = category.ClientTenantId,
            OutletId = category.OutletId,
            OutletName = category.Outlet?.Name,
            ParentCategoryId = category.ParentCategoryId,
            ParentCategoryName = category.ParentCategory?.Name,
            Name = category.Name,
            Description = category.Description,
            IsActive = category.IsActive,
            ProductCount = category.Products.Count(product => product.IsActive),
            SubCategoryCount = category.SubCategories.Count(subCategory => subCategory.IsActive)
        };
    }

    /// <summary>
    /// Summary figures come from the customer's Invoices collection as loaded. TotalSpend,
    /// LoyaltyPoints and LastPurchaseAt use only paid invoices, while InvoiceCount counts every
    /// invoice. A customer with no invoices gets TotalSpend 0, LoyaltyPoints 0 and a null
    /// LastPurchaseAt.
    /// </summary>
    public static CustomerDto ToDto(this Customer customer)
    {
        // Keeps only invoices whose PaymentStatus is Paid and that are not sales returns, so
        // unpaid or partly paid invoices and returns add nothing to spend. The list is built once
        // so that the total and the latest purchase date both read the same filtered set.
        var paidInvoices = customer.Invoices
            .Where(invoice => invoice.PaymentStatus == POS.Shared.Enums.PaymentStatus.Paid && !invoice.IsSalesReturn)
            .ToList();
        // Adds up GrandTotal over the filtered invoices, and an empty list gives 0. For example,
        // paid invoices of 800 and 499.50 give 1299.50.
        var totalSpend = paidInvoices.Sum(invoice => invoice.GrandTotal);

        // InvoiceCount is the raw size of Invoices, including unpaid ones and returns, so it can
        // be larger than the number of invoices behind TotalSpend. LoyaltyPoints is one point per
        // full 100 of TotalSpend, rounded down: 1299.50 / 100 = 12.995, which floors to 12. The
        // explicit int cast throws OverflowException if the floored value exceeds int range.
        // LastPurchaseAt takes the newest InvoiceDate among paid non-return invoices. The cast to
        // DateTime? makes FirstOrDefault return null instead of DateTime.MinValue when there are
        // none.
        return new CustomerDto
        {
            Id = customer.Id,
            ClientTenantId = customer.ClientTenantId,
            Name = customer.Name,
            PhoneNumber = customer.PhoneNumber,
            Email = customer.Email,
            Address = customer.Address,
            Gstin = customer.Gstin,
            LegalName = customer.LegalName,
            PlaceOfSupply = customer.PlaceOfSupply,
            CustomerCode = customer.CustomerCode,
            CustomerType = customer.CustomerType,
            ContactPerson = customer.ContactPerson,
            AlternatePhoneNumber = customer.AlternatePhoneNumber,
            VehicleNumber = customer.VehicleNumber,
            Pan = customer.Pan,
            GstRegistrationType = customer.GstRegistrationType,
            BillingAddressLine2 = customer.BillingAddressLine2,
            BillingCity = customer.BillingCity,
            BillingState = customer.BillingState,
            BillingPostalCode = customer.BillingPostalCode,
            BillingCountry = customer.BillingCountry,
            ShippingAddress = customer.ShippingAddress,
            ShippingCity = customer.ShippingCity,
            ShippingState = customer.ShippingState,
            ShippingPostalCode = customer.ShippingPostalCode,
            ShippingCountry = customer.ShippingCountry,
            CreditDays = customer.CreditDays,
            CreditLimit = customer.CreditLimit,
            BankAccountHolderName = customer.BankAccountHolderName,
            BankName = customer.BankName,
            BankBranch = customer.BankBranch,
            BankAccountNumber = customer.BankAccountNumber,
            BankAccountType = customer.BankAccountType,
            BankIfscCode = customer.BankIfscCode,
            UpiId = customer.UpiId,
            Notes = customer.Notes,
            DateOfBirth = customer.DateOfBirth,
            AnniversaryDate = customer.AnniversaryDate,
            IsActive = customer.IsActive,
            InvoiceCount = customer.Invoices.Count,
            TotalSpend = totalSpend,
            LoyaltyPoints = (int)Math.Floor(totalSpend / 100m),
            LastPurchaseAt = paidInvoices
                .OrderByDescending(invoice => invoice.InvoiceDate)
                .Select(invoice => (DateTime?)invoice.InvoiceDate)
                .FirstOrDefault()
        };
    }

    /// <summary>
    /// OutletId uses the product's own value and falls back to its category's OutletId when that is
    /// null. OutletName, however, is always read from Category.Outlet, so a product whose own
    /// outlet differs from its category's outlet shows the category outlet's name. CategoryName and
    /// the three compatibility-group strings become empty strings when the related entity is
    /// missing, so consumers never see null for them.
    /// </summary>
    public static ProductDto ToDto(this Product product)
    {
        // Variants keeps only active ones, so every ProductVariantDto produced has IsActive true
        // and an inactive default variant is left out entirely. Sorting descending on the boolean
        // IsDefault puts the default first, and the rest follow by name. For example, Large, Small
        // (default) and Medium come out as Small, Large, Medium. The list is materialised here, so
        // the DTO does not hold a deferred query over the entity's collection.
        return new ProductDto
        {
            ImageSha256 = product.ImageSha256,
            Id = product.Id,
            CatalogMasterSyncId = product.CatalogMasterSyncId,
            ClientTenantId = product.ClientTenantId,
            OutletId = product.OutletId ?? product.Category?.OutletId,
            OutletName = product.Category?.Outlet?.Name,
            Name = product.Name,
            BarcodeLabelName = product.BarcodeLabelName,
            Barcode = product.Barcode,
            UniversalBarcode = product.UniversalBarcode,
            BrandName = product.BrandName,
            CompanyName = product.CompanyName,
            ProductCode = product.ProductCode,
            FoodType = product.FoodType,
            KitchenDepartment = product.KitchenDepartment,
            Uom = product.Uom,
            HsnCode = product.HsnCode,
            GstType = product.GstType,
            CategoryId = product.CategoryId,
            CategoryName = product.Category?.Name ?? string.Empty,
            PurchasePrice = product.PurchasePrice,
            SellingPrice = product.SellingPrice,
            WholesalePrice = product.WholesalePrice,
            SpecialPrice = product.SpecialPrice,
            TaxRate = product.TaxRate,
            CessRate = product.CessRate,
            SalesCommissionPercent = product.SalesCommissionPercent,
            TrackStock = product.TrackStock,
            StockQuantity = product.StockQuantity,
            ReorderLevel = product.ReorderLevel,
            ReorderQuantity = product.ReorderQuantity,
            ExpiryAlertDays = product.ExpiryAlertDays,
            TrackingMode = product.TrackingMode,
            WarrantyMonths = product.WarrantyMonths,
            StorageLocation = product.StorageLocation,
            CompatibilityGroupId = product.CompatibilityGroupId,
            CompatibilityGroupCode = product.CompatibilityGroup?.Code ?? string.Empty,
            CompatibilityGroupName = product.CompatibilityGroup?.Name ?? string.Empty,
            SupportedModels = product.CompatibilityGroup?.SupportedModels ?? string.Empty,
            IsQuickItem = product.IsQuickItem,
            IsActive = product.IsActive,
            CreatedAt = product.CreatedAt,
            UpdatedAt = product.UpdatedAt,
            Variants = product.Variants
                .Where(variant => variant.IsActive)
                .OrderByDescending(variant => variant.IsDefault)
                .ThenBy(variant => variant.Name)
                .Select(variant => new ProductVariantDto
                {
                    Id = variant.Id,
                    CatalogVariantSyncId = variant.CatalogVariantSyncId,
                    ProductId = variant.ProductId,
                    Name = variant.Name,
                    Barcode = variant.Barcode,
                    UniversalBarcode = variant.UniversalBarcode,
                    PurchasePrice = variant.PurchasePrice,
                    SellingPrice = variant.SellingPrice,
                    TrackStock = variant.TrackStock,
                    StockQuantity = variant.StockQuantity,
                    ReorderLevel = variant.ReorderLevel,
                    IsDefault = variant.IsDefault,
                    IsActive = variant.IsActive
                })
                .ToList()
        };
    }

    /// <summary>
    /// Builds the summary row for invoice lists. A null Customer gives the name "Walk-in Customer"
    /// and empty strings for every other customer field. GSTIN, legal name and place of supply come
    /// from the invoice itself, not from the customer record. PaidAmount adds direct payments and
    /// receivable allocations: 500 in payments plus 200 in allocations gives 700. ItemCount sums
    /// line quantities rather than counting lines, so lines of quantity 3 and 2 give 5.
    /// </summary>
    public static InvoiceListDto ToListDto(this Invoice invoice)
    {
        // Every header calculation here is repeated in ToDetailDto, so a change to PaidAmount,
        // ItemCount or the walk-in fallbacks must be made in both methods for list and detail
        // views to agree for the same invoice.
        return new InvoiceListDto
        {
            Id = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            OutletId = invoice.OutletId,
            OutletName = invoice.Outlet?.Name ?? string.Empty,
            CustomerName = invoice.Customer?.Name ?? "Walk-in Customer",
            CustomerPhoneNumber = invoice.Customer?.PhoneNumber ?? string.Empty,
            CustomerAlternatePhoneNumber = invoice.Customer?.AlternatePhoneNumber ?? string.Empty,
            CustomerEmail = invoice.Customer?.Email ?? string.Empty,
            CustomerCode = invoice.Customer?.CustomerCode ?? string.Empty,
            CustomerType = invoice.Customer?.CustomerType ?? string.Empty,
            CustomerContactPerson = invoice.Customer?.ContactPerson ?? string.Empty,
            CustomerAddress = invoice.Customer?.Address ?? string.Empty,
            CustomerBillingAddressLine2 = invoice.Customer?.BillingAddressLine2 ?? string.Empty,
            CustomerBillingCity = invoice.Customer?.BillingCity ?? string.Empty,
            CustomerBillingState = invoice.Customer?.BillingState ?? string.Empty,
            CustomerBillingPostalCode = invoice.Customer?.BillingPostalCode ?? string.Empty,
            CustomerBillingCountry = invoice.Customer?.BillingCountry ?? string.Empty,
            CustomerShippingAddress = invoice.Customer?.ShippingAddress ?? string.Empty,
            CustomerShippingCity = invoice.Customer?.ShippingCity ?? string.Empty,
            CustomerShippingState = invoice.Customer?.ShippingState ?? string.Empty,
            CustomerShippingPostalCode = invoice.Customer?.ShippingPostalCode ?? string.Empty,
            CustomerVehicleNumber = invoice.Customer?.VehicleNumber ?? string.Empty,
            ServiceMode = invoice.ServiceMode,
            AssignedTo = invoice.AssignedTo,
            AssignedRole = invoice.AssignedRole,
            AssignedStaffUserId = invoice.AssignedStaffUserId,
            AssignedStaffName = invoice.AssignedStaffName,
            InvoiceDate = invoice.InvoiceDate,
            SubTotal = invoice.SubTotal,
            Discount = invoice.Discount,
            BargainDiscount = invoice.BargainDiscount,
            CouponCode = invoice.CouponCode,
            CouponName = invoice.CouponName,
            CustomerGstin = invoice.CustomerGstin,
            CustomerLegalName = invoice.CustomerLegalName,
            PlaceOfSupply = invoice.PlaceOfSupply,
            SupplierStateCode = invoice.SupplierStateCode,
            PlaceOfSupplyStateCode = invoice.PlaceOfSupplyStateCode,
            GstSchemaVersion = invoice.GstSchemaVersion,
            GstDocumentType = invoice.GstDocumentType,
            GstSupplyType = invoice.GstSupplyType,
            Irn = invoice.Irn,
            GstAcknowledgementNumber = invoice.GstAcknowledgementNumber,
            GstAcknowledgementDate = invoice.GstAcknowledgementDate,
            SignedQrPayload = invoice.SignedQrPayload,
            EWayBillNumber = invoice.EWayBillNumber,
            EWayBillValidUntil = invoice.EWayBillValidUntil,
            TransporterId = invoice.TransporterId,
            GstCancellationStatus = invoice.GstCancellationStatus,
            GstCancellationReason = invoice.GstCancellationReason,
            Tax = invoice.Tax,
            CgstAmount = invoice.CgstAmount,
            SgstAmount = invoice.SgstAmount,
            UtgstAmount = invoice.UtgstAmount,
            IgstAmount = invoice.IgstAmount,
            CessAmount = invoice.CessAmount,
            GrandTotal = invoice.GrandTotal,
            PaidAmount = invoice.Payments.Sum(payment => payment.Amount) +
                         invoice.ReceivableAllocations.Sum(x => x.Amount),
            PaymentStatus = invoice.PaymentStatus,
            IsSalesReturn = invoice.IsSalesReturn,
            OriginalInvoiceId = invoice.OriginalInvoiceId,
            OriginalInvoiceNumber = invoice.OriginalInvoiceNumber,
            RefundMethod = invoice.RefundMethod,
            RefundAmount = invoice.RefundAmount,
            RefundReferenceNumber = invoice.RefundReferenceNumber,
            RefundStatus = invoice.RefundStatus,
            ItemCount = invoice.Items.Sum(item => item.Quantity)
        };
    }

    /// <summary>
    /// Produces the same header values as ToListDto and adds the line items and payment records.
    /// PaidAmount includes receivable allocations, but the Payments list holds only direct
    /// payments. As a result, the amounts shown in Payments can add up to less than PaidAmount for
    /// the same invoice.
    /// </summary>
    public static InvoiceDetailDto ToDetailDto(this Invoice invoice)
    {
        // For each line, the stored snapshot names and HSN code win when they are non-blank, and
        // the current product or variant is used only as a fallback. ProductCode and Uom always
        // come from the current product, so a changed product can alter them on past invoices.
        // VariantName stays null when both the snapshot and the variant are missing, whereas
        // ProductName and HsnCode fall back to empty strings. Items and payments keep the order of
        // their source collections.
        return new InvoiceDetailDto
        {
            Id = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            OutletId = invoice.OutletId,
            OutletName = invoice.Outlet?.Name ?? string.Empty,
            CustomerName = invoice.Customer?.Name ?? "Walk-in Customer",
            CustomerPhoneNumber = invoice.Customer?.PhoneNumber ?? string.Empty,
            CustomerAlternatePhoneNumber = invoice.Customer?.AlternatePhoneNumber ?? string.Empty,
            CustomerEmail = invoice.Customer?.Email ?? string.Empty,
            CustomerCode = invoice.Customer?.CustomerCode ?? string.Empty,
            CustomerType = invoice.Customer?.CustomerType ?? string.Empty,
            CustomerContactPerson = invoice.Customer?.ContactPerson ?? string.Empty,
            CustomerAddress = invoice.Customer?.Address ?? string.Empty,
            CustomerBillingAddressLine2 = invoice.Customer?.BillingAddressLine2 ?? string.Empty,
            CustomerBillingCity = invoice.Customer?.BillingCity ?? string.Empty,
            CustomerBillingState = invoice.Customer?.BillingState ?? string.Empty,
            CustomerBillingPostalCode = invoice.Customer?.BillingPostalCode ?? string.Empty,
            CustomerBillingCountry = invoice.Customer?.BillingCountry ?? string.Empty,
            CustomerShippingAddress = invoice.Customer?.ShippingAddress ?? string.Empty,
            CustomerShippingCity = invoice.Customer?.ShippingCity ?? string.Empty,
            CustomerShippingState = invoice.Customer?.ShippingState ?? string.Empty,
            CustomerShippingPostalCode = invoice.Customer?.ShippingPostalCode ?? string.Empty,
            CustomerVehicleNumber = invoice.Customer?.VehicleNumber ?? string.Empty,
            ServiceMode = invoice.ServiceMode,
            AssignedTo = invoice.AssignedTo,
            AssignedRole = invoice.AssignedRole,
            AssignedStaffUserId = invoice.AssignedStaffUserId,
            AssignedStaffName = invoice.AssignedStaffName,
            InvoiceDate = invoice.InvoiceDate,
            GrandTotal = invoice.GrandTotal,
            PaidAmount =
                invoice.Payments.Sum(payment => payment.Amount) +
                invoice.ReceivableAllocations.Sum(x => x.Amount),
            PaymentStatus = invoice.PaymentStatus,
            IsSalesReturn = invoice.IsSalesReturn,
            OriginalInvoiceId = invoice.OriginalInvoiceId,
            OriginalInvoiceNumber = invoice.OriginalInvoiceNumber,
            RefundMethod = invoice.RefundMethod,
            RefundAmount = invoice.RefundAmount,
            RefundReferenceNumber = invoice.RefundReferenceNumber,
            RefundStatus = invoice.RefundStatus,
            ItemCount = invoice.Items.Sum(item => item.Quantity),
            SubTotal = invoice.SubTotal,
            Discount = invoice.Discount,
            BargainDiscount = invoice.BargainDiscount,
            CouponCode = invoice.CouponCode,
            CouponName = invoice.CouponName,
            CustomerGstin = invoice.CustomerGstin,
            CustomerLegalName = invoice.CustomerLegalName,
            PlaceOfSupply = invoice.PlaceOfSupply,
            SupplierStateCode = invoice.SupplierStateCode,
            PlaceOfSupplyStateCode = invoice.PlaceOfSupplyStateCode,
            GstSchemaVersion = invoice.GstSchemaVersion,
            GstDocumentType = invoice.GstDocumentType,
            GstSupplyType = invoice.GstSupplyType,
            Irn = invoice.Irn,
            GstAcknowledgementNumber = invoice.GstAcknowledgementNumber,
            GstAcknowledgementDate = invoice.GstAcknowledgementDate,
            SignedQrPayload = invoice.SignedQrPayload,
            EWayBillNumber = invoice.EWayBillNumber,
            EWayBillValidUntil = invoice.EWayBillValidUntil,
            TransporterId = invoice.TransporterId,
            GstCancellationStatus = invoice.GstCancellationStatus,
            GstCancellationReason = invoice.GstCancellationReason,
            Tax = invoice.Tax,
            CgstAmount = invoice.CgstAmount,
            SgstAmount = invoice.SgstAmount,
            UtgstAmount = invoice.UtgstAmount,
            IgstAmount = invoice.IgstAmount,
            CessAmount = invoice.CessAmount,
            Items = invoice.Items.Select(item => new InvoiceItemDto
            {
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = string.IsNullOrWhiteSpace(item.ProductNameSnapshot)
                    ? item.Product?.Name ?? string.Empty
                    : item.ProductNameSnapshot,
                ProductCode = item.Product?.ProductCode ?? string.Empty,
                Uom = item.Product?.Uom ?? string.Empty,
                VariantName = string.IsNullOrWhiteSpace(item.VariantNameSnapshot)
                    ? item.ProductVariant?.Name
                    : item.VariantNameSnapshot,
                ReceiptItemName = item.ReceiptItemNameSnapshot,
                HsnCode = string.IsNullOrWhiteSpace(item.HsnCode)
                    ? item.Product?.HsnCode ?? string.Empty
                    : item.HsnCode,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Discount = item.Discount,
                GstType = item.GstType,
                TaxRuleId = item.TaxRuleId,
                TaxRuleVersion = item.TaxRuleVersion,
                TaxRuleName = item.TaxRuleName,
                TaxRate = item.TaxRate,
                TaxableAmount = item.TaxableAmount,
                CgstRate = item.CgstRate,
                CgstAmount = item.CgstAmount,
                SgstRate = item.SgstRate,
                SgstAmount = item.SgstAmount,
                UtgstRate = item.UtgstRate,
                UtgstAmount = item.UtgstAmount,
                IgstRate = item.IgstRate,
                IgstAmount = item.IgstAmount,
                CessRate = item.CessRate,
                CessAmount = item.CessAmount,
                TaxAmount = item.TaxAmount,
                LineTotal = item.LineTotal,
                SalesCommissionPercent = item.SalesCommissionPercent,
                CommissionEligibleAmount = item.CommissionEligibleAmount,
                SalesCommissionAmount = item.SalesCommissionAmount
            }).ToList(),
            Payments = invoice.Payments.Select(payment => new PaymentDto
            {
                Id = payment.Id,
                PaymentDate = payment.PaymentDate,
                Amount = payment.Amount,
                Method = payment.Method,
                ReferenceNumber = payment.ReferenceNumber
            }).ToList()
        };
    }
}
