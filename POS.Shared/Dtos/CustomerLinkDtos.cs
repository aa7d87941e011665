using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// Shop information shown on customer document pages. Optional text is empty, never null.
    /// </summary>
    public class CustomerPortalSettingsDto
    {
        /// <summary>
        /// On an outlet's row: use it instead of the client-wide settings.
        /// </summary>
        public bool UseOutletOverride { get; set; }
        public int RepairLinkExpiryHours { get; set; } = 48;
        public string LogoUrl { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Whatsapp { get; set; } = string.Empty;
        public string OpeningHours { get; set; } = string.Empty;
        public string DirectionsUrl { get; set; } = string.Empty;
        public string CollectionInstructions { get; set; } = string.Empty;
        public string WarrantyTerms { get; set; } = string.Empty;
        public string CareInstructions { get; set; } = string.Empty;
        public string PromotionTitle { get; set; } = string.Empty;
        public string PromotionDescription { get; set; } = string.Empty;
        public string PromotionImageUrl { get; set; } = string.Empty;
        public string ShoppingUrl { get; set; } = string.Empty;
        public string AndroidUrl { get; set; } = string.Empty;
        public string IosUrl { get; set; } = string.Empty;
        public bool PromotionsEnabled { get; set; }
        public DateTime? StartsAtUtc { get; set; }
        public DateTime? EndsAtUtc { get; set; }

        /// <summary>
        /// Promotions show while enabled and inside the optional start and end times (end
        /// exclusive).
        /// </summary>
        public bool IsLive(DateTime utcNow) =>
            PromotionsEnabled && (StartsAtUtc is null || StartsAtUtc <= utcNow) && (EndsAtUtc is null || utcNow < EndsAtUtc);
    }

    /// <summary>
    /// What a customer sees before verifying their mobile on a short link.
    /// </summary>
    public class CustomerLinkLandingDto
    {
        public CustomerPortalSettingsDto Portal { get; set; } = new();
        public string ShopName { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public bool VerificationAvailable { get; set; }
        public bool LocalTesting { get; set; }
    }

    public class CustomerLinkOtpRequestDto
    {
        public string Mobile { get; set; } = string.Empty;
    }

    public class CustomerLinkVerifyDto
    {
        public Guid ChallengeId { get; set; }
        public string Otp { get; set; } = string.Empty;
    }

    /// <summary>
    /// A short-lived protected token that opens the document behind one link.
    /// </summary>
    public class CustomerLinkGrantDto
    {
        public string AccessToken { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
    }

    public class CustomerLinkManagedDto
    {
        public string Code { get; set; } = string.Empty;
        public string DocumentType { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
        public bool Revoked { get; set; }
    }

    /// <summary>
    /// The current repair estimate. Decision is Pending, Approved or Declined; PendingResponse is a
    /// decision queued for the outlet, and OperationId makes a publish retry-safe.
    /// </summary>
    public class CustomerRepairEstimateDto
    {
        public Guid Id { get; set; }
        public decimal Amount { get; set; }
        public string Scope { get; set; } = string.Empty;
        public string Decision { get; set; } = "Pending";
        public DateTime? DecidedAt { get; set; }
        [NotMapped]
        public string PendingResponse { get; set; } = string.Empty;
        [NotMapped]
        public Guid OperationId { get; set; }
    }

    public class CustomerEstimateDecisionDto
    {
        public Guid EstimateId { get; set; }
        public bool Approve { get; set; }
    }

    public class CustomerEstimateResponseReviewDto
    {
        public Guid Id { get; set; }
        public Guid EstimateId { get; set; }
        public decimal Amount { get; set; }
        public string Scope { get; set; } = string.Empty;
        public string Decision { get; set; } = string.Empty;
        public DateTime? DecidedAt { get; set; }
        public string ProcessingStatus { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;
    }
}
