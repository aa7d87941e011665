/*
 * Carries approval data between client and server: per-action approval rules, one-time-code
 * requests and their validation, PIN approval checks with their results, and the approval audit
 * log with its filter. The types hold no logic. Read shapes such as ApprovalRuleDto carry display
 * names alongside ids, while the write and request shapes carry only ids, codes and entered
 * values.
 */
namespace POS.Shared.Dtos
{
    public class ApprovalRuleDto
    {
        public int Id { get; set; }

        public string ActionCode { get; set; } = string.Empty;

        public string ActionName { get; set; } = string.Empty;

        public string GroupName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public bool RequiresApproval { get; set; }

        public int? ApproverRoleId { get; set; }

        public string ApproverRoleName { get; set; } = string.Empty;

        public string MinimumPermissionCode { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        public int DisplayOrder { get; set; }
    }

    /// <summary>
    /// The writable subset of ApprovalRuleDto; names, description, permission code and display
    /// order are not sent. IsActive starts true, so a rule built without setting it is sent as
    /// active.
    /// </summary>
    public class ApprovalRuleUpsertDto
    {
        public int Id { get; set; }

        public string ActionCode { get; set; } = string.Empty;

        public bool RequiresApproval { get; set; }

        public int? ApproverRoleId { get; set; }

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Starts a one-time-code approval for an action at an outlet; TableCode, CustomerName and
    /// Reason may be left null.
    /// </summary>
    public class ApprovalOtpCreateDto
    {
        public string ActionCode { get; set; } = string.Empty;

        public int OutletId { get; set; }

        public string BillToken { get; set; } = string.Empty;

        public string? TableCode { get; set; }

        public string? CustomerName { get; set; }

        public decimal Amount { get; set; }

        public string? Reason { get; set; }
    }

    /// <summary>
    /// A created code request as the client receives it, with its Id, a summary of recipients and
    /// an expiry time.
    /// </summary>
    public class ApprovalOtpRequestDto
    {
        public Guid Id { get; set; }

        public string ActionCode { get; set; } = string.Empty;

        public string ActionName { get; set; } = string.Empty;

        public string ApproverRoleName { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public string BillToken { get; set; } = string.Empty;

        public string CustomerName { get; set; } = string.Empty;

        public decimal Amount { get; set; }

        public string Reason { get; set; } = string.Empty;

        public string OtpCode { get; set; } = string.Empty;

        public string RecipientSummary { get; set; } = string.Empty;

        public DateTime ExpiresAt { get; set; }

        public DateTime CreatedAt { get; set; }
    }

    public class ApprovalOtpValidateDto
    {
        /// <summary>
        /// RequestId is the Id of the ApprovalOtpRequestDto being answered; the other fields repeat
        /// the action, outlet, bill and amount alongside the entered code.
        /// </summary>
        public Guid RequestId { get; set; }

        public string ActionCode { get; set; } = string.Empty;

        public int OutletId { get; set; }

        public string OtpCode { get; set; } = string.Empty;

        public string BillToken { get; set; } = string.Empty;

        public string? TableCode { get; set; }

        public string CustomerName { get; set; } = string.Empty;

        public decimal Amount { get; set; }

        public string? Reason { get; set; }
    }

    /// <summary>
    /// The PIN form of the same check: a Pin replaces the request id and code, and the bill token
    /// and table code are optional.
    /// </summary>
    public class ApprovalValidationRequestDto
    {
        public string ActionCode { get; set; } = string.Empty;

        public int OutletId { get; set; }

        public string Pin { get; set; } = string.Empty;

        public string? BillToken { get; set; }

        public string? TableCode { get; set; }

        public string? Reason { get; set; }
    }

    public class ApprovalValidationResultDto
    {
        /// <summary>
        /// IsRequired and IsApproved are separate flags, so a reply reports whether the action
        /// needed approval apart from whether it received it.
        /// </summary>
        public bool IsRequired { get; set; }

        public bool IsApproved { get; set; }

        public int? ApprovedByStaffUserId { get; set; }

        public string ApprovedByName { get; set; } = string.Empty;

        public string ActionName { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;
    }

    public class ApprovalAuditFilterDto
    {
        public int? OutletId { get; set; }

        public string ActionCode { get; set; } = string.Empty;

        public bool? IsApproved { get; set; }

        public DateTime? FromDate { get; set; }

        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Caps the number of log rows requested, 200 unless the caller sets another value; the
        /// nullable outlet, result and date fields can each be left unset.
        /// </summary>
        public int Take { get; set; } = 200;
    }

    /// <summary>
    /// One audit entry: it repeats the validation result's fields together with the outlet, bill,
    /// table, reason and creation time.
    /// </summary>
    public class ApprovalAuditLogDto
    {
        public long Id { get; set; }

        public string ActionCode { get; set; } = string.Empty;

        public string ActionName { get; set; } = string.Empty;

        public bool IsRequired { get; set; }

        public bool IsApproved { get; set; }

        public int? ApprovedByStaffUserId { get; set; }

        public string ApprovedByName { get; set; } = string.Empty;

        public int? OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        public string BillToken { get; set; } = string.Empty;

        public string TableCode { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }
    }
}
