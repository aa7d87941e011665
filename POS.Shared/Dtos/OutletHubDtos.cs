/*
 * Holds the contracts an outlet hub exchanges: status and LAN discovery reports, data mode
 * changes, authority state, backup status and results, sync failures and retries, hub pairing and
 * device pairing, device heartbeats and revocation, fleet health, bootstrap snapshots, queued
 * operations, release manifests and client session state. Most types are property bags with no
 * logic. Several nest: OutletHubStatusDto holds an optional OutletHubBackupStatusDto,
 * OutletHubBackupResultDto wraps one OutletHubBackupItemDto, OutletHubFleetHealthDto lists fleet
 * device rows, and OutletBootstrapSnapshotDto carries both full table payloads and a table
 * manifest. Two static classes, OutletHubRoles and OutletDataModes, hold the accepted role and
 * mode strings. Each has a Normalize method that maps loose input onto one of those constants and
 * falls back to a fixed value.
 */
namespace POS.Shared.Dtos
{
    public class OutletHubStatusDto
    {
        public string RuntimeEnvironment { get; set; } = string.Empty;

        public string HubId { get; set; } = string.Empty;

        public string HubName { get; set; } = string.Empty;

        public string HubRole { get; set; } = string.Empty;

        public int? ClientTenantId { get; set; }

        public int? OutletId { get; set; }

        public string OutletCode { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public string CloudApiBaseUrl { get; set; } = string.Empty;

        public string LocalApiBaseUrl { get; set; } = string.Empty;

        public bool IsPaired { get; set; }

        public bool IsLocalDatabaseReady { get; set; }

        public bool IsOperationalDataReady { get; set; }

        public bool IsCloudReachable { get; set; }

        /// <summary>
        /// LocalOnly, CloudSynced or CloudActivationPending.
        /// </summary>
        public string DataMode { get; set; } = string.Empty;

        public bool IsPermanentLocalOnly { get; set; }

        /// <summary>
        /// Nullable, so the status can carry no expiry at all.
        /// </summary>
        public DateTime? EntitlementExpiresAtUtc { get; set; }

        public int PendingUploadCount { get; set; }

        public int PendingDownloadCount { get; set; }

        public int FailedOperationCount { get; set; }

        public DateTime? LastCloudContactUtc { get; set; }

        public DateTime? LastSuccessfulSyncUtc { get; set; }

        public DateTime? LastDownloadAtUtc { get; set; }

        public string LastError { get; set; } = string.Empty;

        public int RegisteredDevices { get; set; }

        public int OnlineDevices { get; set; }

        public int ConnectedUsers { get; set; }

        public bool IsSyncInProgress { get; set; }

        /// <summary>
        /// Carried beside the raw completed and total counts. This type does not derive the percent
        /// from them, so the sender must keep them consistent.
        /// </summary>
        public int SyncProgressPercent { get; set; }

        /// <summary>
        /// Item counts are longs, unlike the int counts elsewhere in this status.
        /// </summary>
        public long SyncItemsCompleted { get; set; }

        public long SyncItemsTotal { get; set; }

        public string SyncStage { get; set; } = string.Empty;

        public bool IsUpdateAvailable { get; set; }

        public string AvailableVersion { get; set; } = string.Empty;

        public string UpdateDownloadUrl { get; set; } = string.Empty;

        public string UpdateSha256 { get; set; } = string.Empty;

        public bool IsUpdateRequired { get; set; }

        public bool IsUpdateInstallReady { get; set; }

        /// <summary>
        /// Null when the status carries no backup section.
        /// </summary>
        public OutletHubBackupStatusDto? Backup { get; set; }
    }

    public class OutletHubDiscoveryDto
    {
        public string RuntimeEnvironment { get; set; } = string.Empty;

        public string HubRole { get; set; } = string.Empty;

        public string HubId { get; set; } = string.Empty;

        public string HubName { get; set; } = string.Empty;

        public string OutletCode { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public string LocalApiBaseUrl { get; set; } = string.Empty;

        public bool IsPaired { get; set; }

        public bool IsOperationalDataReady { get; set; }

        public string AppVersion { get; set; } = string.Empty;

        public int RegisteredDevices { get; set; }

        public int OnlineDevices { get; set; }

        public int ConnectedUsers { get; set; }

        /// <summary>
        /// Non-nullable, unlike the optional timestamps on the status DTO, so every discovery reply
        /// has a value.
        /// </summary>
        public DateTime RespondedAtUtc { get; set; }
    }

    public class OutletDataModeChangeRequestDto
    {
        /// <summary>
        /// A free string; OutletDataModes.Normalize maps any spelling onto the three constants.
        /// </summary>
        public string DataMode { get; set; } = string.Empty;

        public string? Reason { get; set; }
    }

    public class OutletAuthorityStateDto
    {
        public int OutletId { get; set; }

        public bool IsHubRecoveryActive { get; set; }

        /// <summary>
        /// A long counter kept beside the recovery flag; nothing in this type ties the two
        /// together.
        /// </summary>
        public long AuthorityEpoch { get; set; }
    }

    public class OutletHubBackupStatusDto
    {
        public bool IsEnabled { get; set; }

        public bool IsHealthy { get; set; }

        public bool IsBackupInProgress { get; set; }

        public string BackupDirectory { get; set; } = string.Empty;

        public bool IsLocalOnly { get; set; }

        public DateTime? LastBackupAtUtc { get; set; }

        public DateTime? NextBackupAtUtc { get; set; }

        public string LastBackupFileName { get; set; } = string.Empty;

        /// <summary>
        /// Sizes are longs, so backup files over 2 GiB still fit.
        /// </summary>
        public long LastBackupSizeBytes { get; set; }

        public int RetainedBackupCount { get; set; }

        public int RetentionDays { get; set; }

        /// <summary>
        /// -1 when the drive could not be read.
        /// </summary>
        public long AvailableDiskSpaceBytes { get; set; }

        public string LastError { get; set; } = string.Empty;
    }

    public class OutletHubBackupItemDto
    {
        public string FileName { get; set; } = string.Empty;

        public DateTime CreatedAtUtc { get; set; }

        public long SizeBytes { get; set; }

        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public string OutletCode { get; set; } = string.Empty;

        public string DatabaseName { get; set; } = string.Empty;

        public string Sha256 { get; set; } = string.Empty;

        public bool IsAutomatic { get; set; }

        public bool IsValidated { get; set; }
    }

    public class OutletHubBackupResultDto
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; } = string.Empty;

        public OutletHubBackupItemDto? Backup { get; set; }
    }

    public class OutletSyncFailureDto
    {
        /// <summary>
        /// The Guid that OutletSyncRetryRequestDto.OperationIds lists when a retry is picked by
        /// operation.
        /// </summary>
        public Guid OperationId { get; set; }

        /// <summary>
        /// A long sequence kept separately from the Guid identity.
        /// </summary>
        public long LocalSequence { get; set; }

        public string EntityType { get; set; } = string.Empty;

        public string Action { get; set; } = string.Empty;

        public string EntityKey { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public int AttemptCount { get; set; }

        public string LastError { get; set; } = string.Empty;

        public DateTime OccurredAtUtc { get; set; }

        public DateTime? LastAttemptAtUtc { get; set; }
    }

    public class OutletSyncRetryRequestDto
    {
        /// <summary>
        /// Empty retries every failed operation.
        /// </summary>
        public List<Guid> OperationIds { get; set; } = new();
    }

    public class OutletSyncRetryResultDto
    {
        /// <summary>
        /// A count of operations queued, reported beside a free-text message.
        /// </summary>
        public int QueuedCount { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    public class OutletHubPairRequestDto
    {
        public string CloudApiBaseUrl { get; set; } = string.Empty;

        public string SyncCode { get; set; } = string.Empty;

        /// <summary>
        /// A free string; OutletHubRoles.Normalize turns any value that is not a replica spelling
        /// into Primary.
        /// </summary>
        public string HubRole { get; set; } = string.Empty;

        public string? DeviceName { get; set; }
    }

    public class OutletHubPairingSessionDto
    {
        public string RuntimeEnvironment { get; set; } = string.Empty;

        public string HubId { get; set; } = string.Empty;

        public string HubName { get; set; } = string.Empty;

        public string HubRole { get; set; } = string.Empty;

        public string OutletCode { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public string SessionId { get; set; } = string.Empty;

        public string PairingCode { get; set; } = string.Empty;

        public string PairingUri { get; set; } = string.Empty;

        public string QrImageDataUrl { get; set; } = string.Empty;

        public string AppCode { get; set; } = string.Empty;

        public string AppName { get; set; } = string.Empty;

        public DateTime ExpiresAtUtc { get; set; }
    }

    public class OutletHubDevicePairRequestDto
    {
        /// <summary>
        /// Session and expected hub or outlet values are optional, while the pairing code, app code
        /// and device fields default to empty strings.
        /// </summary>
        public string? SessionId { get; set; }

        public string PairingCode { get; set; } = string.Empty;

        public string? ExpectedHubId { get; set; }

        public string? ExpectedOutletCode { get; set; }

        public string AppCode { get; set; } = string.Empty;

        public string DeviceId { get; set; } = string.Empty;

        public string DeviceName { get; set; } = string.Empty;

        public string Platform { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;
    }

    public class OutletHubDevicePairResultDto
    {
        /// <summary>
        /// The same registry id that OutletHubFleetDeviceDto reports for the device.
        /// </summary>
        public int DeviceRegistryId { get; set; }

        public string DeviceId { get; set; } = string.Empty;

        /// <summary>
        /// Returned once; the Hub keeps only its hash.
        /// </summary>
        public string DeviceToken { get; set; } = string.Empty;

        public string AppCode { get; set; } = string.Empty;

        public string HubId { get; set; } = string.Empty;

        public string HubName { get; set; } = string.Empty;

        public string HubRole { get; set; } = string.Empty;

        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public string OutletCode { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public DateTime PairedAtUtc { get; set; }
    }

    public class OutletHubDeviceHeartbeatDto
    {
        public string DeviceId { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;

        /// <summary>
        /// Both signed-in values are nullable, so a heartbeat can come from a device with nobody
        /// signed in.
        /// </summary>
        public int? SignedInUserId { get; set; }

        public string? SignedInUserName { get; set; }
    }

    public class OutletHubDeviceHeartbeatResultDto
    {
        public bool IsEnabled { get; set; }

        public string Message { get; set; } = string.Empty;

        public string HubId { get; set; } = string.Empty;

        public DateTime ServerTimeUtc { get; set; }
    }

    public class OutletHubDeviceRevokeRequestDto
    {
        public string Reason { get; set; } = string.Empty;
    }

    public class OutletHubFleetDeviceDto
    {
        public int DeviceRegistryId { get; set; }

        public string DeviceId { get; set; } = string.Empty;

        public string DeviceName { get; set; } = string.Empty;

        public string AppCode { get; set; } = string.Empty;

        public string Platform { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;

        public bool IsEnabled { get; set; }

        public bool IsOnline { get; set; }

        public string? SignedInUserName { get; set; }

        public DateTime PairedAtUtc { get; set; }

        public DateTime? LastSeenAtUtc { get; set; }

        /// <summary>
        /// Null on a device that has not been revoked; RevokedReason then stays at its empty
        /// default.
        /// </summary>
        public DateTime? RevokedAtUtc { get; set; }

        public string RevokedReason { get; set; } = string.Empty;
    }

    public class OutletHubFleetHealthDto
    {
        public int RegisteredDevices { get; set; }

        public int OnlineDevices { get; set; }

        public int ConnectedUsers { get; set; }

        public List<OutletHubFleetDeviceDto> Devices { get; set; } = new();
    }

    public class OutletBootstrapTableDto
    {
        public string TableName { get; set; } = string.Empty;

        public int RowCount { get; set; }

        /// <summary>
        /// SHA-256 hex of RowsJson.
        /// </summary>
        public string ContentHash { get; set; } = string.Empty;

        /// <summary>
        /// A JSON array of row objects keyed by column name.
        /// </summary>
        public string RowsJson { get; set; } = "[]";
    }

    /// <summary>
    /// The table entry without RowsJson: name, row count and hash only.
    /// </summary>
    public class OutletBootstrapTableManifestDto
    {
        public string TableName { get; set; } = string.Empty;

        public int RowCount { get; set; }

        public string ContentHash { get; set; } = string.Empty;
    }

    public class OutletBootstrapSnapshotDto
    {
        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public string ContentHash { get; set; } = string.Empty;

        public DateTime GeneratedAtUtc { get; set; }

        public List<OutletBootstrapTableDto> Tables { get; set; } = new();

        /// <summary>
        /// Holds the manifest entries beside the full Tables list; the snapshot also has its own
        /// ContentHash, separate from the hash on each table.
        /// </summary>
        public List<OutletBootstrapTableManifestDto> TableManifest { get; set; } = new();
    }

    public class OutletHubQueueOperationDto
    {
        public string DeviceId { get; set; } = string.Empty;

        public string EntityType { get; set; } = string.Empty;

        public string Action { get; set; } = string.Empty;

        public string EntityKey { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so an operation can be queued with no payload.
        /// </summary>
        public string? PayloadJson { get; set; }

        public DateTime OccurredAtUtc { get; set; }
    }

    public class DeviceReleaseManifestDto
    {
        public List<DeviceReleaseProductDto> Products { get; set; } = new();
    }

    public class DeviceReleaseProductDto
    {
        public string Id { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string Sha256 { get; set; } = string.Empty;

        public bool IsRequired { get; set; }

        /// <summary>
        /// Optional, unlike the other release fields, which default to empty strings.
        /// </summary>
        public string? MinimumSupportedVersion { get; set; }
    }

    public class ClientSessionStatusDto
    {
        /// <summary>
        /// SignedOut, HubAuthenticated or CloudAuthenticated.
        /// </summary>
        public string Mode { get; set; } = "SignedOut";

        public bool IsAuthenticated { get; set; }

        public string Message { get; set; } = string.Empty;

        public DateTime? LastValidatedAtUtc { get; set; }

        /// <summary>
        /// Nullable, so a session can report no offline access limit.
        /// </summary>
        public DateTime? OfflineAccessExpiresAtUtc { get; set; }
    }

    /// <summary>
    /// Hub roles: one Primary owns the outlet's writes; Read Replicas serve reads on the LAN.
    /// </summary>
    public static class OutletHubRoles
    {
        public const string Primary = "Primary";

        public const string ReadReplica = "ReadReplica";

        /// <summary>
        /// Anything other than a read-replica spelling ("ReadReplica", "Read Replica", "Replica",
        /// any case) is a Primary.
        /// </summary>
        public static string Normalize(string? role)
        {
            // Spaces and hyphens are removed first, so "Read Replica", "read-replica" and
            // "replica" all shrink to a form matched below. Null becomes empty and then falls to
            // Primary. Trim runs after the spaces are gone, so it only strips other whitespace.
            var compact = (role ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Trim();
            // Both tests ignore case. For example, "Read-Replica" becomes "ReadReplica" and
            // returns ReadReplica, while "Secondary" returns Primary.
            return compact.Equals("ReadReplica", StringComparison.OrdinalIgnoreCase)
                   || compact.Equals("Replica", StringComparison.OrdinalIgnoreCase)
                ? ReadReplica
                : Primary;
        }
    }

    /// <summary>
    /// How a Hub's data relates to Cloud.
    /// </summary>
    public static class OutletDataModes
    {
        public const string CloudSynced = "CloudSynced";

        public const string LocalOnly = "LocalOnly";

        public const string CloudActivationPending = "CloudActivationPending";

        /// <summary>
        /// Unknown or blank values are CloudSynced, the mode a Hub starts in.
        /// </summary>
        public static string Normalize(string? mode)
        {
            // The value is trimmed and compared without case, so " localonly " returns LocalOnly
            // in the constant's own casing.
            var value = (mode ?? string.Empty).Trim();
            // Each test is a whole-string match, so the order of the array does not change which
            // constant is returned.
            foreach (var known in new[] { LocalOnly, CloudActivationPending, CloudSynced })
            {
                if (value.Equals(known, StringComparison.OrdinalIgnoreCase))
                {
                    return known;
                }
            }

            // Blank or unrecognised modes end here, as do explicit CloudSynced spellings once the
            // loop has not matched them.
            return CloudSynced;
        }
    }
}
