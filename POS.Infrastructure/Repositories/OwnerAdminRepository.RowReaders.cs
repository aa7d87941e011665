/*
 * Maps single rows of query results into the DTOs that the owner-admin repository returns. There
 * is one static reader per DTO type, plus a small helper that stamps tenant and outlet scope onto
 * receipt settings. Each reader takes an IDataRecord that the caller has already positioned on a
 * row, reads columns by name through the shared Get* helpers, and builds a new object without
 * keeping any state between calls. Many columns are read only when HasColumn reports them and take
 * a fixed fallback otherwise, so one mapper can handle result sets of different shapes. A guarded
 * boolean written as !HasColumn || value falls back to true, while HasColumn && value falls back
 * to false.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// Reads a menu row along with its outlet name and its category and product counts, which the
    /// query has to supply as columns. ActiveFrom and ActiveTo test IsDBNull before calling
    /// GetDateTime, because GetDateTime throws on a NULL value; a NULL therefore becomes null in
    /// the DTO. ActiveDaysCsv, ActiveStartTime and ActiveEndTime are copied as raw strings and are
    /// not parsed or validated here.
    /// </summary>
    private static AdminMenuDto ReadMenu(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        OutletId = GetInt32(reader, "OutletId"),
        OutletName = GetString(reader, "OutletName"),
        Name = GetString(reader, "Name"),
        ServiceMode = GetString(reader, "ServiceMode"),
        ActiveFrom = reader.IsDBNull(reader.GetOrdinal("ActiveFrom")) ? null : reader.GetDateTime(reader.GetOrdinal("ActiveFrom")),
        ActiveTo = reader.IsDBNull(reader.GetOrdinal("ActiveTo")) ? null : reader.GetDateTime(reader.GetOrdinal("ActiveTo")),
        ActiveDaysCsv = GetString(reader, "ActiveDaysCsv"),
        ActiveStartTime = GetString(reader, "ActiveStartTime"),
        ActiveEndTime = GetString(reader, "ActiveEndTime"),
        Priority = GetInt32(reader, "Priority"),
        IsActive = GetBoolean(reader, "IsActive"),
        CategoryCount = GetInt32(reader, "CategoryCount"),
        ProductCount = GetInt32(reader, "ProductCount")
    };

    /// <summary>
    /// Maps one category assignment of a menu, with Id and CategoryId taken from separate columns.
    /// No column here is guarded by HasColumn, so the query must return all five.
    /// </summary>
    private static MenuCategoryAssignmentDto ReadMenuCategory(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        CategoryId = GetInt32(reader, "CategoryId"),
        CategoryName = GetString(reader, "CategoryName"),
        DisplayOrder = GetInt32(reader, "DisplayOrder"),
        IsActive = GetBoolean(reader, "IsActive")
    };

    /// <summary>
    /// SellingPrice is always read, while PriceOverride goes through an explicit IsDBNull check so
    /// that a NULL becomes null instead of making GetDecimal throw. Both values are kept side by
    /// side, and this method does not combine them into one effective price.
    /// </summary>
    private static MenuProductAssignmentDto ReadMenuProduct(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        ProductId = GetInt32(reader, "ProductId"),
        ProductName = GetString(reader, "ProductName"),
        CategoryName = GetString(reader, "CategoryName"),
        SellingPrice = GetDecimal(reader, "SellingPrice"),
        PriceOverride = reader.IsDBNull(reader.GetOrdinal("PriceOverride")) ? null : reader.GetDecimal(reader.GetOrdinal("PriceOverride")),
        DisplayOrder = GetInt32(reader, "DisplayOrder"),
        IsAvailable = GetBoolean(reader, "IsAvailable")
    };

    /// <summary>
    /// Maps a permission row column for column; none of the columns is guarded, so every one is
    /// required.
    /// </summary>
    private static PermissionDto ReadPermission(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        Code = GetString(reader, "Code"),
        Name = GetString(reader, "Name"),
        GroupName = GetString(reader, "GroupName"),
        Description = GetString(reader, "Description"),
        DisplayOrder = GetInt32(reader, "DisplayOrder"),
        IsActive = GetBoolean(reader, "IsActive")
    };

    /// <summary>
    /// PermissionCodes arrives as a single string column that SplitCsv turns into the list, so the
    /// query has to fold a role's codes into one value. UserCount is likewise an aggregate that the
    /// query must supply.
    /// </summary>
    private static RoleDto ReadRole(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        Code = GetString(reader, "Code"),
        Name = GetString(reader, "Name"),
        Description = GetString(reader, "Description"),
        IsSystem = GetBoolean(reader, "IsSystem"),
        IsActive = GetBoolean(reader, "IsActive"),
        UserCount = GetInt32(reader, "UserCount"),
        PermissionCodes = SplitCsv(GetString(reader, "PermissionCodes"))
    };

    /// <summary>
    /// Maps a client tenant row. Only the identity, contact, City, State, IsActive, owner id and
    /// name columns and CreatedAt are read unguarded; every other field falls back when its column
    /// is absent. Strings fall back to string.Empty or a fixed default such as the country,
    /// profile, experience, provisioning or subscription value. Counts fall back to 0, dates,
    /// LatestInvoiceTotal and LatestApprovalIsApproved to null, and LegalName reuses the Name
    /// column. For example, a result set with neither CanUseFoodPos nor CanUseRetailPos gives false
    /// and true, and one without IsGstRegistered counts as registered. A NULL CreatedAt becomes
    /// DateTime.MinValue.
    /// </summary>
    private static ClientTenantDto ReadClient(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        Code = GetString(reader, "Code"),
        Name = GetString(reader, "Name"),
        ContactName = GetString(reader, "ContactName"),
        ContactPhone = GetString(reader, "ContactPhone"),
        ContactEmail = GetString(reader, "ContactEmail"),
        Country = HasColumn(reader, "Country") ? GetString(reader, "Country") : "India",
        City = GetString(reader, "City"),
        State = GetString(reader, "State"),
        IsGstRegistered = !HasColumn(reader, "IsGstRegistered") || GetBoolean(reader, "IsGstRegistered"),
        Gstin = HasColumn(reader, "Gstin") ? GetString(reader, "Gstin") : string.Empty,
        LegalName = HasColumn(reader, "LegalName") ? GetString(reader, "LegalName") : GetString(reader, "Name"),
        RequireHsnForGstBilling = HasColumn(reader, "RequireHsnForGstBilling") && GetBoolean(reader, "RequireHsnForGstBilling"),
        BusinessProfileCode = HasColumn(reader, "BusinessProfileCode") ? GetString(reader, "BusinessProfileCode") : "GENERAL_RETAIL",
        PreferredPosExperience = HasColumn(reader, "PreferredPosExperience") ? GetString(reader, "PreferredPosExperience") : "Retail",
        CanUseFoodPos = HasColumn(reader, "CanUseFoodPos") && GetBoolean(reader, "CanUseFoodPos"),
        CanUseRetailPos = !HasColumn(reader, "CanUseRetailPos") || GetBoolean(reader, "CanUseRetailPos"),
        ProvisioningStatus = HasColumn(reader, "ProvisioningStatus") ? GetString(reader, "ProvisioningStatus") : "PendingSetup",
        SubscriptionStatus = HasColumn(reader, "SubscriptionStatus") ? GetString(reader, "SubscriptionStatus") : "Trial",
        TrialEndsAt = HasColumn(reader, "TrialEndsAt") ? GetNullableDateTime(reader, "TrialEndsAt") : null,
        EnabledFeatureCodes = HasColumn(reader, "EnabledFeatureCodes") ? SplitCsv(GetString(reader, "EnabledFeatureCodes")) : new List<string>(),
        IsActive = GetBoolean(reader, "IsActive"),
        OwnerAuthUserId = GetNullableInt32(reader, "OwnerAuthUserId"),
        OwnerUserName = GetString(reader, "OwnerUserName"),
        OwnerDisplayName = GetString(reader, "OwnerDisplayName"),
        OwnerIsActive = HasColumn(reader, "OwnerIsActive") && GetBoolean(reader, "OwnerIsActive"),
        OwnerLinkedAt = HasColumn(reader, "OwnerLinkedAt") ? GetNullableDateTime(reader, "OwnerLinkedAt") : null,
        OwnerLastLoginAt = HasColumn(reader, "OwnerLastLoginAt") ? GetNullableDateTime(reader, "OwnerLastLoginAt") : null,
        OutletCount = HasColumn(reader, "OutletCount") ? GetInt32(reader, "OutletCount") : 0,
        ActiveOutletCount = HasColumn(reader, "ActiveOutletCount") ? GetInt32(reader, "ActiveOutletCount") : 0,
        StaffUserCount = HasColumn(reader, "StaffUserCount") ? GetInt32(reader, "StaffUserCount") : 0,
        ActiveStaffUserCount = HasColumn(reader, "ActiveStaffUserCount") ? GetInt32(reader, "ActiveStaffUserCount") : 0,
        MenuCount = HasColumn(reader, "MenuCount") ? GetInt32(reader, "MenuCount") : 0,
        ActiveMenuCount = HasColumn(reader, "ActiveMenuCount") ? GetInt32(reader, "ActiveMenuCount") : 0,
        FirstOutletCreatedAt = HasColumn(reader, "FirstOutletCreatedAt") ? GetNullableDateTime(reader, "FirstOutletCreatedAt") : null,
        FirstStaffUserCreatedAt = HasColumn(reader, "FirstStaffUserCreatedAt") ? GetNullableDateTime(reader, "FirstStaffUserCreatedAt") : null,
        FirstMenuCreatedAt = HasColumn(reader, "FirstMenuCreatedAt") ? GetNullableDateTime(reader, "FirstMenuCreatedAt") : null,
        LatestInvoiceNumber = HasColumn(reader, "LatestInvoiceNumber") ? GetString(reader, "LatestInvoiceNumber") : string.Empty,
        LatestInvoiceOutletName = HasColumn(reader, "LatestInvoiceOutletName") ? GetString(reader, "LatestInvoiceOutletName") : string.Empty,
        LatestInvoiceTotal = HasColumn(reader, "LatestInvoiceTotal") ? GetNullableDecimal(reader, "LatestInvoiceTotal") : null,
        LatestInvoiceAt = HasColumn(reader, "LatestInvoiceAt") ? GetNullableDateTime(reader, "LatestInvoiceAt") : null,
        LatestGrnNumber = HasColumn(reader, "LatestGrnNumber") ? GetString(reader, "LatestGrnNumber") : string.Empty,
        LatestGrnOutletName = HasColumn(reader, "LatestGrnOutletName") ? GetString(reader, "LatestGrnOutletName") : string.Empty,
        LatestGrnStatus = HasColumn(reader, "LatestGrnStatus") ? GetString(reader, "LatestGrnStatus") : string.Empty,
        LatestGrnAt = HasColumn(reader, "LatestGrnAt") ? GetNullableDateTime(reader, "LatestGrnAt") : null,
        LatestShiftNumber = HasColumn(reader, "LatestShiftNumber") ? GetString(reader, "LatestShiftNumber") : string.Empty,
        LatestShiftOutletName = HasColumn(reader, "LatestShiftOutletName") ? GetString(reader, "LatestShiftOutletName") : string.Empty,
        LatestShiftStatus = HasColumn(reader, "LatestShiftStatus") ? GetString(reader, "LatestShiftStatus") : string.Empty,
        LatestShiftAt = HasColumn(reader, "LatestShiftAt") ? GetNullableDateTime(reader, "LatestShiftAt") : null,
        LatestApprovalActionName = HasColumn(reader, "LatestApprovalActionName") ? GetString(reader, "LatestApprovalActionName") : string.Empty,
        LatestApprovalOutletName = HasColumn(reader, "LatestApprovalOutletName") ? GetString(reader, "LatestApprovalOutletName") : string.Empty,
        LatestApprovalIsApproved = HasColumn(reader, "LatestApprovalIsApproved") ? GetNullableBoolean(reader, "LatestApprovalIsApproved") : null,
        LatestApprovalAt = HasColumn(reader, "LatestApprovalAt") ? GetNullableDateTime(reader, "LatestApprovalAt") : null,
        CreatedAt = reader.IsDBNull(reader.GetOrdinal("CreatedAt")) ? default : reader.GetDateTime(reader.GetOrdinal("CreatedAt"))
    };

    /// <summary>
    /// Each entry that SplitCsv returns from the OutletIds string is parsed with int.Parse. An
    /// entry that is not an integer throws FormatException, so the whole row fails to map.
    /// OutletNames stays one unsplit string and is not matched against the parsed ids. UserName
    /// falls back to empty and HasPassword to false when those columns are absent, but HasPin is
    /// required.
    /// </summary>
    private static StaffUserDto ReadStaffUser(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        FullName = GetString(reader, "FullName"),
        UserName = HasColumn(reader, "UserName") ? GetString(reader, "UserName") : string.Empty,
        PhoneNumber = GetString(reader, "PhoneNumber"),
        Email = GetString(reader, "Email"),
        RoleId = GetInt32(reader, "RoleId"),
        RoleName = GetString(reader, "RoleName"),
        IsActive = GetBoolean(reader, "IsActive"),
        HasPin = GetBoolean(reader, "HasPin"),
        HasPassword = HasColumn(reader, "HasPassword") && GetBoolean(reader, "HasPassword"),
        OutletIds = SplitCsv(GetString(reader, "OutletIds")).Select(int.Parse).ToList(),
        OutletNames = GetString(reader, "OutletNames")
    };

    /// <summary>
    /// ApproverRoleId is read through GetNullableInt32, so a rule can carry no approver role
    /// alongside RequiresApproval. The method maps columns as-is and applies no rule logic; none of
    /// the columns is guarded, so all are required.
    /// </summary>
    private static ApprovalRuleDto ReadApprovalRule(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        ActionCode = GetString(reader, "ActionCode"),
        ActionName = GetString(reader, "ActionName"),
        GroupName = GetString(reader, "GroupName"),
        Description = GetString(reader, "Description"),
        RequiresApproval = GetBoolean(reader, "RequiresApproval"),
        ApproverRoleId = GetNullableInt32(reader, "ApproverRoleId"),
        ApproverRoleName = GetString(reader, "ApproverRoleName"),
        MinimumPermissionCode = GetString(reader, "MinimumPermissionCode"),
        IsActive = GetBoolean(reader, "IsActive"),
        DisplayOrder = GetInt32(reader, "DisplayOrder")
    };

    /// <summary>
    /// Maps a validation result row that has no key of its own. IsRequired and IsApproved are taken
    /// straight from the query and are not derived from each other or from the approver columns;
    /// ApprovedByStaffUserId may be null.
    /// </summary>
    private static ApprovalValidationResultDto ReadApprovalValidation(IDataRecord reader) => new()
    {
        IsRequired = GetBoolean(reader, "IsRequired"),
        IsApproved = GetBoolean(reader, "IsApproved"),
        ApprovedByStaffUserId = GetNullableInt32(reader, "ApprovedByStaffUserId"),
        ApprovedByName = GetString(reader, "ApprovedByName"),
        ActionName = GetString(reader, "ActionName"),
        Message = GetString(reader, "Message")
    };

    /// <summary>
    /// Id is read directly with GetGuid, so the column has to hold a non-NULL GUID; any other type
    /// or a NULL throws. ExpiresAt and CreatedAt go through the GetDateTime helper, unlike the
    /// audit log reader, which handles a NULL CreatedAt itself. Amount and OtpCode are carried in
    /// the DTO exactly as read.
    /// </summary>
    private static ApprovalOtpRequestDto ReadApprovalOtpRequest(IDataRecord reader) => new()
    {
        Id = reader.GetGuid(reader.GetOrdinal("Id")),
        ActionCode = GetString(reader, "ActionCode"),
        ActionName = GetString(reader, "ActionName"),
        ApproverRoleName = GetString(reader, "ApproverRoleName"),
        OutletName = GetString(reader, "OutletName"),
        BillToken = GetString(reader, "BillToken"),
        CustomerName = GetString(reader, "CustomerName"),
        Amount = GetDecimal(reader, "Amount"),
        Reason = GetString(reader, "Reason"),
        OtpCode = GetString(reader, "OtpCode"),
        RecipientSummary = GetString(reader, "RecipientSummary"),
        ExpiresAt = GetDateTime(reader, "ExpiresAt"),
        CreatedAt = GetDateTime(reader, "CreatedAt")
    };

    /// <summary>
    /// Id is read with GetInt64, so the column must be a 64-bit integer, and a narrower type makes
    /// the read throw. OutletId is nullable, so an entry can have no outlet. A NULL CreatedAt maps
    /// to DateTime.MinValue instead of throwing.
    /// </summary>
    private static ApprovalAuditLogDto ReadApprovalAuditLog(IDataRecord reader) => new()
    {
        Id = reader.GetInt64(reader.GetOrdinal("Id")),
        ActionCode = GetString(reader, "ActionCode"),
        ActionName = GetString(reader, "ActionName"),
        IsRequired = GetBoolean(reader, "IsRequired"),
        IsApproved = GetBoolean(reader, "IsApproved"),
        ApprovedByStaffUserId = GetNullableInt32(reader, "ApprovedByStaffUserId"),
        ApprovedByName = GetString(reader, "ApprovedByName"),
        OutletId = GetNullableInt32(reader, "OutletId"),
        OutletName = GetString(reader, "OutletName"),
        BillToken = GetString(reader, "BillToken"),
        TableCode = GetString(reader, "TableCode"),
        Message = GetString(reader, "Message"),
        Reason = GetString(reader, "Reason"),
        CreatedAt = reader.IsDBNull(reader.GetOrdinal("CreatedAt")) ? default : reader.GetDateTime(reader.GetOrdinal("CreatedAt"))
    };

    /// <summary>
    /// Maps receipt and print settings. Only the business-detail strings and the first five Show
    /// flags are unguarded; every other field falls back when its column is missing. Without
    /// ClientTenantId or OutletId the result holds 0 and null, which WithReceiptScope can
    /// overwrite. ShowQrCode, ShowPaymentQr and ShowBankDetails fall back to false, while the
    /// remaining guarded Show flags, both PaymentQrOn flags and all five Enable flags fall back to
    /// true. The numeric fallbacks are PrintDensity 3, FontScale 100, LineWidthChars 32,
    /// SafeWidthMm 0 and EstimateValidityDays 7.
    /// </summary>
    private static ReceiptTemplateSettingsDto ReadReceiptTemplateSettings(IDataRecord reader) => new()
    {
        ClientTenantId = HasColumn(reader, "ClientTenantId") ? GetInt32(reader, "ClientTenantId") : 0,
        OutletId = HasColumn(reader, "OutletId") ? GetNullableInt32(reader, "OutletId") : null,
        BusinessName = GetString(reader, "BusinessName"),
        AddressLine1 = GetString(reader, "AddressLine1"),
        AddressLine2 = GetString(reader, "AddressLine2"),
        PhoneNumber = GetString(reader, "PhoneNumber"),
        TaxNumberLabel = GetString(reader, "TaxNumberLabel"),
        TaxNumber = GetString(reader, "TaxNumber"),
        FooterText = GetString(reader, "FooterText"),
        ProductNameTemplate = HasColumn(reader, "ProductNameTemplate") ? GetString(reader, "ProductNameTemplate") : "{Product} - {Variant}",
        PromotionFooter = HasColumn(reader, "PromotionFooter") ? GetString(reader, "PromotionFooter") : "Billing powered by GaldaNo",
        LayoutMode = HasColumn(reader, "LayoutMode") ? GetString(reader, "LayoutMode") : "Thermal",
        ContentStyle = HasColumn(reader, "ContentStyle") ? GetString(reader, "ContentStyle") : "Balanced",
        ShowQrCode = HasColumn(reader, "ShowQrCode") && GetBoolean(reader, "ShowQrCode"),
        QrCodeMode = HasColumn(reader, "QrCodeMode") ? GetString(reader, "QrCodeMode") : "Invoice verification",
        QrCodeValue = HasColumn(reader, "QrCodeValue") ? GetString(reader, "QrCodeValue") : string.Empty,
        ShowPaymentQr = HasColumn(reader, "ShowPaymentQr") && GetBoolean(reader, "ShowPaymentQr"),
        PaymentQrUpiId = HasColumn(reader, "PaymentQrUpiId") ? GetString(reader, "PaymentQrUpiId") : string.Empty,
        PaymentQrPayeeName = HasColumn(reader, "PaymentQrPayeeName") ? GetString(reader, "PaymentQrPayeeName") : string.Empty,
        PaymentQrNote = HasColumn(reader, "PaymentQrNote") ? GetString(reader, "PaymentQrNote") : "Payment for {document}",
        PaymentQrOnInvoice = !HasColumn(reader, "PaymentQrOnInvoice") || GetBoolean(reader, "PaymentQrOnInvoice"),
        PaymentQrOnJobsheet = !HasColumn(reader, "PaymentQrOnJobsheet") || GetBoolean(reader, "PaymentQrOnJobsheet"),
        DocumentTitle = HasColumn(reader, "DocumentTitle") ? GetString(reader, "DocumentTitle") : "TAX INVOICE",
        BusinessSpecialization = HasColumn(reader, "BusinessSpecialization") ? GetString(reader, "BusinessSpecialization") : string.Empty,
        EstimateDocumentTitle = HasColumn(reader, "EstimateDocumentTitle") ? GetString(reader, "EstimateDocumentTitle") : "ESTIMATE / QUOTATION",
        EstimateFooterText = HasColumn(reader, "EstimateFooterText") ? GetString(reader, "EstimateFooterText") : string.Empty,
        EstimateTermsAndConditions = HasColumn(reader, "EstimateTermsAndConditions") ? GetString(reader, "EstimateTermsAndConditions") : string.Empty,
        EstimateValidityDays = HasColumn(reader, "EstimateValidityDays") ? GetInt32(reader, "EstimateValidityDays") : 7,
        Email = HasColumn(reader, "Email") ? GetString(reader, "Email") : string.Empty,
        Website = HasColumn(reader, "Website") ? GetString(reader, "Website") : string.Empty,
        BankName = HasColumn(reader, "BankName") ? GetString(reader, "BankName") : string.Empty,
        BankAccountName = HasColumn(reader, "BankAccountName") ? GetString(reader, "BankAccountName") : string.Empty,
        BankAccountNumber = HasColumn(reader, "BankAccountNumber") ? GetString(reader, "BankAccountNumber") : string.Empty,
        BankIfsc = HasColumn(reader, "BankIfsc") ? GetString(reader, "BankIfsc") : string.Empty,
        TermsAndConditions = HasColumn(reader, "TermsAndConditions") ? GetString(reader, "TermsAndConditions") : string.Empty,
        ShowOutletName = GetBoolean(reader, "ShowOutletName"),
        ShowCustomerName = GetBoolean(reader, "ShowCustomerName"),
        ShowServiceMode = GetBoolean(reader, "ShowServiceMode"),
        ShowPaymentDetails = GetBoolean(reader, "ShowPaymentDetails"),
        ShowReprintLabel = GetBoolean(reader, "ShowReprintLabel"),
        ShowHsnCode = !HasColumn(reader, "ShowHsnCode") || GetBoolean(reader, "ShowHsnCode"),
        ShowAmountInWords = !HasColumn(reader, "ShowAmountInWords") || GetBoolean(reader, "ShowAmountInWords"),
        ShowBankDetails = HasColumn(reader, "ShowBankDetails") && GetBoolean(reader, "ShowBankDetails"),
        ShowSignatureBlocks = !HasColumn(reader, "ShowSignatureBlocks") || GetBoolean(reader, "ShowSignatureBlocks"),
        ShowBuyerAddress = !HasColumn(reader, "ShowBuyerAddress") || GetBoolean(reader, "ShowBuyerAddress"),
        ShowBuyerGstin = !HasColumn(reader, "ShowBuyerGstin") || GetBoolean(reader, "ShowBuyerGstin"),
        ShowOrderDetails = !HasColumn(reader, "ShowOrderDetails") || GetBoolean(reader, "ShowOrderDetails"),
        ShowVehicleDetails = !HasColumn(reader, "ShowVehicleDetails") || GetBoolean(reader, "ShowVehicleDetails"),
        ShowUnitColumn = !HasColumn(reader, "ShowUnitColumn") || GetBoolean(reader, "ShowUnitColumn"),
        ShowTaxBreakdown = !HasColumn(reader, "ShowTaxBreakdown") || GetBoolean(reader, "ShowTaxBreakdown"),
        ShowEstimateAdvance = !HasColumn(reader, "ShowEstimateAdvance") || GetBoolean(reader, "ShowEstimateAdvance"),
        ShowEstimateBalance = !HasColumn(reader, "ShowEstimateBalance") || GetBoolean(reader, "ShowEstimateBalance"),
        ShowCustomerSignature = !HasColumn(reader, "ShowCustomerSignature") || GetBoolean(reader, "ShowCustomerSignature"),
        DefaultPaperProfile = HasColumn(reader, "DefaultPaperProfile") ? GetString(reader, "DefaultPaperProfile") : "Thermal80",
        PrintTemplate = HasColumn(reader, "PrintTemplate") ? GetString(reader, "PrintTemplate") : "Standard",
        PrintDensity = HasColumn(reader, "PrintDensity") ? GetInt32(reader, "PrintDensity") : 3,
        FontScale = HasColumn(reader, "FontScale") ? GetInt32(reader, "FontScale") : 100,
        LineWidthChars = HasColumn(reader, "LineWidthChars") ? GetInt32(reader, "LineWidthChars") : 32,
        SafeWidthMm = HasColumn(reader, "SafeWidthMm") ? GetInt32(reader, "SafeWidthMm") : 0,
        EnableThermalReceipt = !HasColumn(reader, "EnableThermalReceipt") || GetBoolean(reader, "EnableThermalReceipt"),
        EnableProfessionalInvoice = !HasColumn(reader, "EnableProfessionalInvoice") || GetBoolean(reader, "EnableProfessionalInvoice"),
        EnableEstimate = !HasColumn(reader, "EnableEstimate") || GetBoolean(reader, "EnableEstimate"),
        EnableKot = !HasColumn(reader, "EnableKot") || GetBoolean(reader, "EnableKot"),
        EnableJobsheet = !HasColumn(reader, "EnableJobsheet") || GetBoolean(reader, "EnableJobsheet")
    };

    /// <summary>
    /// Stamps tenant and outlet scope onto settings whose row lacked those columns or held other
    /// values. It changes the passed instance in place and returns that same reference, not a copy,
    /// so the caller's original variable also sees the new scope.
    /// </summary>
    private static ReceiptTemplateSettingsDto WithReceiptScope(
        ReceiptTemplateSettingsDto dto,
        int clientTenantId,
        int? outletId)
    {
        // The overwrite is unconditional and replaces any ClientTenantId read from the row;
        // passing 0 leaves the same value the reader uses as its fallback.
        dto.ClientTenantId = clientTenantId;
        // A null outletId clears any OutletId that was read from the row instead of keeping it.
        dto.OutletId = outletId;
        // Returning the argument lets a read call and its scoping be written as one nested
        // expression.
        return dto;
    }

    /// <summary>
    /// NextInvoiceNumber and NextKotNumber are read with GetInt64, so those columns must be 64-bit,
    /// while the paddings are 32-bit. Both date tokens are optional and fall back to empty.
    /// InvoicePreview and KotPreview are taken as strings the query already formed; this method
    /// does not build them from prefix, token, number and padding.
    /// </summary>
    private static InvoiceSeriesSettingsDto ReadInvoiceSeriesSettings(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        OutletId = GetInt32(reader, "OutletId"),
        OutletName = GetString(reader, "OutletName"),
        OutletCode = GetString(reader, "OutletCode"),
        InvoicePrefix = GetString(reader, "InvoicePrefix"),
        InvoiceDateToken = HasColumn(reader, "InvoiceDateToken") ? GetString(reader, "InvoiceDateToken") : string.Empty,
        NextInvoiceNumber = GetInt64(reader, "NextInvoiceNumber"),
        InvoicePadding = GetInt32(reader, "InvoicePadding"),
        KotPrefix = GetString(reader, "KotPrefix"),
        KotDateToken = HasColumn(reader, "KotDateToken") ? GetString(reader, "KotDateToken") : string.Empty,
        NextKotNumber = GetInt64(reader, "NextKotNumber"),
        KotPadding = GetInt32(reader, "KotPadding"),
        ResetFrequency = GetString(reader, "ResetFrequency"),
        IsActive = GetBoolean(reader, "IsActive"),
        InvoicePreview = GetString(reader, "InvoicePreview"),
        KotPreview = GetString(reader, "KotPreview")
    };

    /// <summary>
    /// EffectiveFrom and EffectiveTo test HasColumn first, and because &amp;&amp; short-circuits,
    /// GetOrdinal and IsDBNull run only when the column exists. A missing column and a NULL value
    /// therefore give the same result: DateTime.MinValue for EffectiveFrom and null for
    /// EffectiveTo. Version falls back to 1 and ProductCount to 0. UpdatedAt is unguarded, so that
    /// column is required, and a NULL there also becomes DateTime.MinValue.
    /// </summary>
    private static TaxRuleDto ReadTaxRule(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        Name = GetString(reader, "Name"),
        GstType = GetString(reader, "GstType"),
        GstPercent = GetDecimal(reader, "GstPercent"),
        CessPercent = GetDecimal(reader, "CessPercent"),
        Version = HasColumn(reader, "Version") ? GetInt32(reader, "Version") : 1,
        EffectiveFrom = HasColumn(reader, "EffectiveFrom") && !reader.IsDBNull(reader.GetOrdinal("EffectiveFrom"))
            ? reader.GetDateTime(reader.GetOrdinal("EffectiveFrom")) : default(System.DateTime),
        EffectiveTo = HasColumn(reader, "EffectiveTo") && !reader.IsDBNull(reader.GetOrdinal("EffectiveTo"))
            ? reader.GetDateTime(reader.GetOrdinal("EffectiveTo")) : null,
        ChangeReason = HasColumn(reader, "ChangeReason") ? GetString(reader, "ChangeReason") : string.Empty,
        IsDefault = GetBoolean(reader, "IsDefault"),
        IsActive = GetBoolean(reader, "IsActive"),
        ProductCount = HasColumn(reader, "ProductCount") ? GetInt32(reader, "ProductCount") : 0,
        UpdatedAt = reader.IsDBNull(reader.GetOrdinal("UpdatedAt")) ? default : reader.GetDateTime(reader.GetOrdinal("UpdatedAt"))
    };
}
