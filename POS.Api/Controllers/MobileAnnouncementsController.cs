/*
 * Keeps the platform's mobile announcement configuration as JSON in one AppSettings row and serves
 * it in two forms. Any authenticated caller gets only the items MobileAnnouncementPolicy treats as
 * active at the current UTC time. SuperAdmin callers can read and replace the whole configuration.
 * A save is refused on Outlet Hub hosts, then validated and written under a serializable
 * transaction with a row lock and a revision check, so two editors starting from the same revision
 * cannot both succeed.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/mobile-announcements")]
[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class MobileAnnouncementsController(PosDbContext db, Microsoft.Extensions.Configuration.IConfiguration configuration, IOutletHubTransactionBarrier? hubHost = null) : Microsoft.AspNetCore.Mvc.ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<List<MobileAnnouncementDto>>> Feed(CancellationToken token)
    {
        // This local shadows the injected IConfiguration. The stored row holds every item, so
        // filtering by time happens on each request.
        var configuration = await Read(token);
        return Ok(MobileAnnouncementPolicy.Active(configuration.Items, DateTimeOffset.UtcNow));
    }

    [HttpGet("configuration")]
    [Authorize(Roles = "SuperAdmin")]
    public async Task<ActionResult<MobileAnnouncementConfiguration>> Configuration(CancellationToken token) => Ok(await Read(token));

    [HttpPut("configuration")]
    [Authorize(Roles = "SuperAdmin")]
    public async Task<IActionResult> Save(MobileAnnouncementConfiguration request, CancellationToken token)
    {
        // A hub is recognised either by an injected IOutletHubTransactionBarrier or by the
        // OutletHub:Enabled setting. Either one yields 409 before any validation or database work.
        if (hubHost is not null || configuration.GetValue<bool>("OutletHub:Enabled"))
            return Conflict("Publish platform news from Cloud; the Hub receives it through configuration synchronization.");
        try { MobileAnnouncementPolicy.Validate(request.Items); }
        catch (ArgumentException exception) { return BadRequest(exception.Message); }
        // Validation runs before this point, so a bad payload takes no locks. The early returns
        // below dispose the transaction without committing it, which rolls it back.
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, token);
        // UPDLOCK with HOLDLOCK holds the key's lock until commit, even when no row exists yet. A
        // concurrent save therefore waits here instead of inserting a second row or writing
        // between this read and the write below.
        var setting = await db.AppSettings.FromSqlInterpolated($"SELECT * FROM dbo.AppSettings WITH (UPDLOCK,HOLDLOCK) WHERE [Key]={"Platform.MobileAnnouncements.v1"}").SingleOrDefaultAsync(token);
        var current = setting == null ? new MobileAnnouncementConfiguration() : Decode(setting.Value);
        // The client must send the revision it last read. For example, if another admin saved in
        // between, the stored revision is a new GUID and this returns 409.
        if (request.Revision != current.Revision) return Conflict("Announcements changed. Reload before saving.");

        var next = new MobileAnnouncementConfiguration { Revision = Guid.NewGuid(), Items = request.Items };
        var json = JsonSerializer.Serialize(next);
        // The size is measured in UTF-8 bytes, not characters, so multi-byte text reaches the
        // 65,536-byte cap sooner. The check comes after serialization, so the new revision is
        // included in the count.
        if (Encoding.UTF8.GetByteCount(json) > 65_536) return BadRequest("Announcement configuration exceeds 64 KiB.");
        if (setting == null) db.AppSettings.Add(setting = new AppSetting { Key = "Platform.MobileAnnouncements.v1" });
        setting.Value = json;
        setting.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(token);
        await transaction.CommitAsync(token);
        return Ok(next);
    }

    private async Task<MobileAnnouncementConfiguration> Read(CancellationToken token)
    {
        // Reads without tracking or locks. A missing row gives a default-constructed
        // configuration, the same fallback Save uses.
        var json = await db.AppSettings.AsNoTracking().Where(x => x.Key == "Platform.MobileAnnouncements.v1").Select(x => x.Value).SingleOrDefaultAsync(token);
        return json is null ? new() : Decode(json);
    }

    /// <summary>
    /// Throws when the stored JSON deserializes to null, as with the literal null. Malformed JSON
    /// raises the serializer's own exception instead.
    /// </summary>
    private static MobileAnnouncementConfiguration Decode(string json) =>
        JsonSerializer.Deserialize<MobileAnnouncementConfiguration>(json)
        ?? throw new InvalidOperationException("Mobile announcement configuration is invalid. Contact platform support.");
}
