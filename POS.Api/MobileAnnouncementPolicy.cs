using POS.Shared.Dtos;

namespace POS.Api;

/// <summary>
/// The publishing rules of platform news: which items the mobile feed shows, and what a saved
/// configuration must satisfy.
/// </summary>
public static class MobileAnnouncementPolicy
{
    public const int MaximumItems = 20;
    public const int MaximumTitleLength = 120;
    public const int MaximumMessageLength = 1000;

    /// <summary>
    /// Items that have started and not yet ended at the given time, newest start first.
    /// </summary>
    public static List<MobileAnnouncementDto> Active(IEnumerable<MobileAnnouncementDto> items, DateTimeOffset now) =>
        items.Where(item => item.StartsAt <= now && (item.EndsAt is null || item.EndsAt.Value > now))
            .OrderByDescending(item => item.StartsAt)
            .ToList();

    /// <summary>
    /// Throws ArgumentException for the first rule an item breaks.
    /// </summary>
    public static void Validate(IReadOnlyCollection<MobileAnnouncementDto> items)
    {
        if (items.Count > MaximumItems)
            throw new ArgumentException($"Publish at most {MaximumItems} announcements.");
        if (items.Any(item => item.Id == Guid.Empty) || items.GroupBy(item => item.Id).Any(group => group.Count() > 1))
            throw new ArgumentException("Every announcement needs its own identifier.");
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Title) || item.Title.Length > MaximumTitleLength)
                throw new ArgumentException($"Each announcement needs a title of at most {MaximumTitleLength} characters.");
            if (string.IsNullOrWhiteSpace(item.Message) || item.Message.Length > MaximumMessageLength)
                throw new ArgumentException($"Each announcement needs a message of at most {MaximumMessageLength} characters.");
            if (item.EndsAt is not null && item.EndsAt.Value <= item.StartsAt)
                throw new ArgumentException($"Announcement '{item.Title}' must end after it starts.");
            if (!string.IsNullOrWhiteSpace(item.LinkUrl) &&
                (!Uri.TryCreate(item.LinkUrl, UriKind.Absolute, out var link) || link.Scheme != Uri.UriSchemeHttps))
                throw new ArgumentException($"Announcement '{item.Title}' must link to an https address.");
        }
    }
}
