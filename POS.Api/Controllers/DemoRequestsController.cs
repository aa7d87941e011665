/*
 * Takes public demo requests, stores them as leads, and lets super-admins list, update and email
 * those leads. Submit normalizes and validates the form, rejects a repeat from the same email and
 * mobile within two minutes, and saves the lead. It then sends an internal notification and an
 * acknowledgement, and logs each attempt as an activity row. Every send goes through AddDelivery
 * into AddActivity, which saves at once, so each attempt stays logged even when a later step
 * fails. The admin list works out each lead's latest client email outcome from those rows,
 * counting only Acknowledgement and DemoDetails sends.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Billing;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Shared.Services;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/demo-requests")]
public sealed class DemoRequestsController(PosDbContext db, DemoRequestEmailSender emailSender, ICurrentUserContext currentUser) : ControllerBase
{
    /// <summary>
    /// Allowed lead statuses. Update matches input against these case-insensitively and stores the
    /// casing used here.
    /// </summary>
    private static readonly string[] Statuses =
    [
        "New", "Contacted", "DemoScheduled", "DemoSent", "Converted", "Closed"
    ];

    [AllowAnonymous]
    [EnableRateLimiting("demo-request")]
    [HttpPost]
    public async Task<ActionResult<DemoSubmissionResponse>> Submit(DemoContactRequest input, CancellationToken token)
    {
        // A filled Website field gets a success-looking reply with an empty reference, and nothing
        // is stored or sent.
        if (!string.IsNullOrWhiteSpace(input.Website))
            return Ok(new DemoSubmissionResponse("", "Thanks. Your demo request has been received.", false));
        var lead = Normalize(input);
        Validate(lead);
        // Matching uses the normalized values, so a trimmed, lowercased email and the same mobile
        // within the last two minutes count as a duplicate and return 409.
        var cooldown = DateTime.UtcNow.AddMinutes(-2);
        var duplicate = await db.DemoRequests.AsNoTracking()
            .AnyAsync(x => x.Email == lead.Email && x.MobileNumber == lead.MobileNumber && x.SubmittedAt >= cooldown, token);
        if (duplicate) return Conflict(new { message = "This request was already submitted. Please wait a moment before trying again." });
        // The prefix "DEMO-yyMMdd-" is 12 characters, so cutting to 20 keeps the first 8 hex
        // digits of the GUID, and the whole value is then uppercased.
        lead.ReferenceNumber = $"DEMO-{DateTime.UtcNow:yyMMdd}-{Guid.NewGuid():N}"[..20].ToUpperInvariant();
        lead.SubmittedAt = lead.UpdatedAt = DateTime.UtcNow;
        db.DemoRequests.Add(lead);
        // Saved before any activity row so that lead.Id is assigned for the DemoRequestId foreign
        // value.
        await db.SaveChangesAsync(token);
        await AddActivity(lead.Id, "Submitted", "Recorded", "Website demo request recorded.", "Website", "", token);
        // The internal notification outcome is only logged and does not change the response or the
        // lead's timestamps.
        var internalResult = await emailSender.SendInternalNotificationAsync(lead, token);
        await AddDelivery(lead.Id, "InternalNotification", internalResult, "Internal lead notification", token);
        var acknowledgement = await emailSender.SendAcknowledgementAsync(lead, token);
        // Timestamps are set only on success. A failure shows through the Failed activity row and
        // the false flag in the response.
        if (acknowledgement.Succeeded) lead.AcknowledgementSentAt = lead.LastEmailSentAt = DateTime.UtcNow;
        await AddDelivery(lead.Id, "Acknowledgement", acknowledgement, "Requester acknowledgement", token);
        lead.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(token);
        return Ok(new DemoSubmissionResponse(
            lead.ReferenceNumber,
            $"Thank you. Check your inbox for confirmation. Your reference is {lead.ReferenceNumber}.",
            acknowledgement.Succeeded));
    }

    [Authorize(Roles = "SuperAdmin")]
    [HttpGet]
    public async Task<ActionResult<DemoRequestPageDto>> List(
        [FromQuery] string? search, [FromQuery] string? status, [FromQuery] string? emailDelivery,
        [FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 20, CancellationToken token = default)
    {
        var query = db.DemoRequests.AsNoTracking().AsQueryable();
        // The term is trimmed, capped at 120 characters and lowercased, then matched as a
        // substring against lowercased columns, so the search ignores case.
        var term = Clean(search, 120).ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(term))
            query = query.Where(x => x.ReferenceNumber.ToLower().Contains(term) ||
                x.BusinessName.ToLower().Contains(term) || x.ContactName.ToLower().Contains(term) ||
                x.Email.ToLower().Contains(term) || x.MobileNumber.ToLower().Contains(term));
        status = Clean(status, 30);
        // Status is compared for equality with the stored value, with no canonicalization here.
        if (!string.IsNullOrWhiteSpace(status)) query = query.Where(x => x.Status == status);
        // Keeps leads whose most recent Sent-or-Failed client email failed. A failure followed by
        // a successful send drops out, and leads with no attempts yield null and are excluded.
        if (string.Equals(emailDelivery, "Failed", StringComparison.OrdinalIgnoreCase))
            query = query.Where(x => db.DemoRequestActivities
                .Where(a => a.DemoRequestId == x.Id &&
                    (a.ActivityType == "Acknowledgement" || a.ActivityType == "DemoDetails") &&
                    (a.DeliveryStatus == "Sent" || a.DeliveryStatus == "Failed"))
                .OrderByDescending(a => a.CreatedAt)
                .Select(a => a.DeliveryStatus)
                .FirstOrDefault() == "Failed");
        // Counted after filtering and before paging.
        var total = await query.CountAsync(token);
        // For example, pageSize 5 becomes 10 and 500 becomes 100, and pageNumber 3 with size 20
        // skips 40 rows.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 10, 100);
        var rows = await query.OrderByDescending(x => x.SubmittedAt)
            .Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(token);
        var rowIds = rows.Select(x => x.Id).ToArray();
        // One query loads client email attempts for this page's leads only, newest first, so the
        // first match per lead is its latest attempt.
        var deliveries = await db.DemoRequestActivities.AsNoTracking()
            .Where(x => rowIds.Contains(x.DemoRequestId) &&
                (x.ActivityType == "Acknowledgement" || x.ActivityType == "DemoDetails") &&
                (x.DeliveryStatus == "Sent" || x.DeliveryStatus == "Failed"))
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(token);
        var items = rows.Select(row =>
        {
            var rowDeliveries = deliveries.Where(x => x.DemoRequestId == row.Id).ToList();
            var latestDelivery = rowDeliveries.FirstOrDefault();
            return Map(
                row, latestDelivery, rowDeliveries.Count(x => x.DeliveryStatus == "Failed"));
        }).ToList();
        return Ok(new DemoRequestPageDto(
            items, total, pageNumber, pageSize, await db.DemoRequests.CountAsync(x => x.Status == "New", token)));
    }

    [Authorize(Roles = "SuperAdmin")]
    [HttpGet("{id:int}/activities")]
    public async Task<ActionResult<List<DemoRequestActivityDto>>> Activities(int id, CancellationToken token)
    {
        // An unknown id returns an empty list rather than 404.
        var items = await db.DemoRequestActivities.AsNoTracking().Where(x => x.DemoRequestId == id)
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => new DemoRequestActivityDto
            {
                ActivityType = x.ActivityType, DeliveryStatus = x.DeliveryStatus, Description = x.Description,
                ActorName = x.ActorName, CreatedAt = x.CreatedAt
            }).ToListAsync(token);
        return Ok(items);
    }

    [Authorize(Roles = "SuperAdmin")]
    [HttpPut("{id:int}")]
    public async Task<ActionResult> Update(int id, DemoRequestUpdateDto input, CancellationToken token)
    {
        // A missing lead throws KeyNotFoundException instead of returning a result.
        var lead = await db.DemoRequests.SingleOrDefaultAsync(x => x.Id == id, token)
            ?? throw new KeyNotFoundException("Demo request not found.");
        // Checked before any field is touched, so a bad status leaves the lead unchanged.
        if (!Statuses.Contains(input.Status, StringComparer.OrdinalIgnoreCase))
            return BadRequest("Invalid status.");
        var oldStatus = lead.Status;
        var previousNotes = lead.InternalNotes;
        lead.Status = Statuses.First(x => x.Equals(input.Status, StringComparison.OrdinalIgnoreCase));
        // Notes are replaced as a whole. Null or blank input clears them, and text is trimmed and
        // capped at 2000.
        lead.InternalNotes = Clean(input.InternalNotes, 2000);
        lead.UpdatedAt = DateTime.UtcNow;
        // The status is compared after canonicalizing, so a change only in casing logs nothing.
        // AddActivity also saves the lead's pending edits at this point.
        if (!string.Equals(oldStatus, lead.Status, StringComparison.Ordinal))
            await AddActivity(id, "StatusUpdated", "Recorded", $"Status changed from {oldStatus} to {lead.Status}.", currentUser.DisplayName, "", token);
        if (!string.Equals(previousNotes, lead.InternalNotes, StringComparison.Ordinal))
            await AddActivity(id, "NotesUpdated", "Recorded", "Private follow-up notes updated.", currentUser.DisplayName, "", token);
        // Needed when neither status nor notes changed, so the new UpdatedAt is still stored.
        await db.SaveChangesAsync(token);
        return NoContent();
    }

    [Authorize(Roles = "SuperAdmin")]
    [HttpPost("{id:int}/acknowledgement")]
    public async Task<ActionResult> RetryAcknowledgement(int id, CancellationToken token)
    {
        // SingleAsync throws when the id does not exist.
        var lead = await db.DemoRequests.SingleAsync(x => x.Id == id, token);
        var result = await emailSender.SendAcknowledgementAsync(lead, token);
        // The attempt is logged before the result is checked, so failed retries add to the failed
        // count. The provider error comes back as 502.
        await AddDelivery(id, "Acknowledgement", result, "Requester acknowledgement retry", token);
        if (!result.Succeeded) return Problem(result.Error, statusCode: StatusCodes.Status502BadGateway);
        lead.AcknowledgementSentAt = lead.LastEmailSentAt = lead.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(token);
        return NoContent();
    }

    [Authorize(Roles = "SuperAdmin")]
    [HttpPost("{id:int}/send-demo")]
    public async Task<ActionResult> SendDemo(int id, DemoDetailsEmailDto details, CancellationToken token)
    {
        var lead = await db.DemoRequests.SingleAsync(x => x.Id == id, token);
        // Credentials-only mode needs a workspace URL, username and temporary password. Any other
        // mode needs a demo URL or a meeting URL.
        var credentialsOnly = string.Equals(details.DeliveryMode, "CredentialsOnly", StringComparison.OrdinalIgnoreCase);
        if (credentialsOnly && (string.IsNullOrWhiteSpace(details.DemoUrl) ||
            string.IsNullOrWhiteSpace(details.Username) || string.IsNullOrWhiteSpace(details.TemporaryPassword)))
            return BadRequest("Workspace URL, username and temporary password are required for a credentials-only email.");
        if (!credentialsOnly && string.IsNullOrWhiteSpace(details.DemoUrl) && string.IsNullOrWhiteSpace(details.MeetingUrl))
            return BadRequest("Add a demo workspace or meeting URL.");
        var result = await emailSender.SendDemoDetailsAsync(lead, details, token);
        await AddDelivery(id, "DemoDetails", result, "Demo details email", token);
        // On failure the lead's fields stay as they were. The status becomes DemoSent only after a
        // successful send.
        if (!result.Succeeded) return Problem(result.Error, statusCode: StatusCodes.Status502BadGateway);
        lead.Status = "DemoSent";
        lead.LastEmailSentAt = lead.UpdatedAt = DateTime.UtcNow;
        // The schedule and links are stored on the lead, but the temporary password is not.
        lead.DemoScheduledAtUtc = details.ScheduledAtUtc;
        lead.DemoTimeZoneId = Clean(details.TimeZoneId, 100);
        lead.DemoUrl = Clean(details.DemoUrl, 500);
        lead.DemoUsername = Clean(details.Username, 180);
        lead.MeetingUrl = Clean(details.MeetingUrl, 500);
        await db.SaveChangesAsync(token);
        return NoContent();
    }

    /// <summary>
    /// Maps a send result to a Sent or Failed row with actor "System". The description includes the
    /// error on failure, and the provider message id is kept.
    /// </summary>
    private async Task AddDelivery(int id, string type, DemoEmailResult result, string label, CancellationToken token)
    {
        await AddActivity(id, type, result.Succeeded ? "Sent" : "Failed",
            (result.Succeeded ? $"{label} sent." : $"{label} failed: {result.Error}"), "System", result.MessageId, token);
    }

    /// <summary>
    /// Saves at once, which also flushes any other tracked changes, such as edits to a lead loaded
    /// in the same request.
    /// </summary>
    private async Task AddActivity(int id, string type, string status, string description, string actor, string providerId, CancellationToken token)
    {
        db.DemoRequestActivities.Add(new DemoRequestActivity
        {
            DemoRequestId = id,
            ActivityType = type,
            DeliveryStatus = status,
            Description = description,
            ActorName = actor,
            ProviderMessageId = providerId,
            CreatedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(token);
    }

    /// <summary>
    /// OwnerName maps to ContactName. Each field is trimmed and cut to its column length, and the
    /// email is lowercased so duplicate checks and search ignore case.
    /// </summary>
    private static DemoRequest Normalize(DemoContactRequest x) => new()
    {
        BusinessName = Clean(x.BusinessName, 140),
        ContactName = Clean(x.OwnerName, 100),
        BusinessType = Clean(x.BusinessType, 80),
        Country = Clean(x.Country, 80),
        City = Clean(x.City, 100),
        MobileNumber = Clean(x.MobileNumber, 24),
        Email = Clean(x.Email, 180).ToLowerInvariant(),
        Message = Clean(x.Message, 2000),
    };

    private static void Validate(DemoRequest x)
    {
        if (new[] { x.BusinessName, x.ContactName, x.BusinessType, x.Country, x.City }.Any(string.IsNullOrWhiteSpace))
            throw new BusinessRuleException("Please complete all required fields.");
        if (!Regex.IsMatch(x.Email, "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$"))
            throw new BusinessRuleException("Enter a valid work email address.");
        // Only digits are counted, so spaces, plus signs and dashes are allowed, as long as there
        // are 7 to 20 digits.
        var phoneDigits = x.MobileNumber.Count(char.IsDigit);
        if (phoneDigits is < 7 or > 20)
            throw new BusinessRuleException("Enter a valid mobile number.");
    }

    /// <summary>
    /// Null becomes empty, and truncation happens after trimming: "  abcd " with max 3 gives "abc".
    /// </summary>
    private static string Clean(string? x, int max)
    {
        var value = x?.Trim() ?? "";
        return value.Length <= max ? value : value[..max];
    }

    /// <summary>
    /// Latest status is "NotSent" when no client email was attempted. The error text is filled only
    /// when the latest attempt failed.
    /// </summary>
    private static DemoRequestListItemDto Map(DemoRequest x, DemoRequestActivity? latestDelivery, int failedAttempts) => new()
    {
        Id = x.Id,
        ReferenceNumber = x.ReferenceNumber,
        BusinessName = x.BusinessName,
        ContactName = x.ContactName,
        BusinessType = x.BusinessType,
        Location = $"{x.City}, {x.Country}",
        MobileNumber = x.MobileNumber,
        Email = x.Email,
        Message = x.Message,
        Status = x.Status,
        SubmittedAt = x.SubmittedAt,
        AcknowledgementSentAt = x.AcknowledgementSentAt,
        LastEmailSentAt = x.LastEmailSentAt,
        DemoScheduledAtUtc = x.DemoScheduledAtUtc,
        DemoTimeZoneId = x.DemoTimeZoneId,
        DemoUrl = x.DemoUrl,
        DemoUsername = x.DemoUsername,
        MeetingUrl = x.MeetingUrl,
        InternalNotes = x.InternalNotes,
        LatestClientEmailType = latestDelivery?.ActivityType ?? string.Empty,
        LatestClientEmailStatus = latestDelivery?.DeliveryStatus ?? "NotSent",
        LatestClientEmailError = latestDelivery?.DeliveryStatus == "Failed" ? latestDelivery.Description : string.Empty,
        LatestClientEmailAttemptAt = latestDelivery?.CreatedAt,
        FailedClientEmailAttempts = failedAttempts,
    };
}
