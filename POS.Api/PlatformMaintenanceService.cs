using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Api;

/// <summary>
/// The platform-wide maintenance window, kept as one JSON row in dbo.AppSettings. While it is
/// active, login admits only super admins.
/// </summary>
public sealed class PlatformMaintenanceService
{
    public const string SettingKey = "Platform.Maintenance.v1";
    private const int MaximumMessageLength = 500;

    private readonly PosDbContext _db;
    private readonly ICurrentUserContext _currentUser;

    public PlatformMaintenanceService(PosDbContext db, ICurrentUserContext currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>
    /// No stored row means no maintenance.
    /// </summary>
    public async Task<PlatformMaintenanceStatusDto> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var setting = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == SettingKey)
            .Select(x => new { x.Value, x.UpdatedAt })
            .SingleOrDefaultAsync(cancellationToken);
        return setting is null ? new PlatformMaintenanceStatusDto() : Decode(setting.Value, setting.UpdatedAt);
    }

    /// <summary>
    /// Only a super admin publishes or retracts the window; an active window needs a message,
    /// which login shows to everyone else.
    /// </summary>
    public async Task<PlatformMaintenanceStatusDto> SaveAsync(PlatformMaintenanceUpdateDto request, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only a Super Admin can change platform maintenance.");

        var message = request.Message?.Trim() ?? string.Empty;
        if (request.IsActive && message.Length == 0)
            throw new BusinessRuleException("Enter the message users see while maintenance is active.", "Maintenance message required");
        if (message.Length > MaximumMessageLength)
            throw new BusinessRuleException($"The maintenance message can be at most {MaximumMessageLength} characters.", "Maintenance message too long");

        var now = DateTime.UtcNow;
        var status = new PlatformMaintenanceStatusDto { IsActive = request.IsActive, Message = message, UpdatedAtUtc = now };
        // Serializable isolation with UPDLOCK,HOLDLOCK keeps the key row, or its gap, locked until
        // commit, so two first saves cannot both insert it.
        await using var transaction = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        var setting = await _db.AppSettings
            .FromSqlInterpolated($"SELECT * FROM dbo.AppSettings WITH (UPDLOCK,HOLDLOCK) WHERE [Key]={SettingKey}")
            .SingleOrDefaultAsync(cancellationToken);
        if (setting is null) _db.AppSettings.Add(setting = new AppSetting { Key = SettingKey });
        setting.Value = JsonSerializer.Serialize(new { status.IsActive, status.Message });
        setting.UpdatedAt = now;
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return status;
    }

    private static PlatformMaintenanceStatusDto Decode(string json, DateTime? updatedAt)
    {
        var status = JsonSerializer.Deserialize<PlatformMaintenanceStatusDto>(json)
            ?? throw new InvalidOperationException("The platform maintenance setting is invalid. Contact platform support.");
        status.UpdatedAtUtc = updatedAt;
        return status;
    }
}
