/*
 * Takes local SQL Server backups of the configured database for one paired tenant and outlet, and
 * lists, checks and serves them. CreateBackupAsync reads the tenant and outlet, runs BACKUP
 * DATABASE into a local folder, verifies the media, hashes the file and writes a JSON metadata
 * file beside it, then prunes old backups. GetBackupsAsync and GetStatusAsync treat only backups
 * that have a readable metadata file as existing. ValidateBackupAsync and DownloadBackupAsync
 * compare a file's hash and its tenant and outlet with the stored metadata before reporting it as
 * usable. The most recent error and the in-progress flag are kept on the instance and shared by
 * all of these calls.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using POS.Shared.Dtos;
using System.Security.Cryptography;
using System.Text.Json;

namespace POS.OutletHub;


public sealed class OutletHubBackupService
{
    /// <summary>
    /// Each metadata file is named after its backup plus this suffix, for example X.bak becomes
    /// X.bak.zbmeta.json, and both the writer and the validator build the path that way.
    /// </summary>
    private const string MetadataSuffix = ".zbmeta.json";
    private readonly string _connectionString;
    private readonly OutletHubBackupOptions _options;
    /// <summary>
    /// Allows one backup at a time, and CreateBackupAsync never waits on it, so a second concurrent
    /// request fails at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only while the gate is held, and reported to callers through GetStatusAsync.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Last failure message, set by failed creates, failed validations and unreadable metadata
    /// files, and cleared by a successful create or validation; any non-empty value makes the
    /// status unhealthy.
    /// </summary>
    private string _lastError = string.Empty;

    public OutletHubBackupService(IConfiguration configuration, IOptions<OutletHubBackupOptions> options)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")
                            ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection must be configured for Outlet Hub backups.");
        _options = options.Value;
    }

    /// <summary>
    /// Exceptions from ResolveBackupDirectory, such as a network destination or LocalOnly being
    /// false, are not caught here and reach the caller.
    /// </summary>
    public async Task<OutletHubBackupStatusDto> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var backups = await GetBackupsAsync(cancellationToken);
        // GetBackupsAsync returns newest first, so this is the most recent backup, or null when
        // there are none.
        var latest = backups.FirstOrDefault();
        // Hours are clamped to 1..168, so a setting of 0 becomes a 1-hour interval.
        var interval = TimeSpan.FromHours(Math.Clamp(_options.IntervalHours, 1, 168));
        var next = latest?.CreatedAtUtc.Add(interval);
        string directory = ResolveBackupDirectory();
        var freeSpace = GetAvailableSpace(directory);
        // Stale means no backup at all, or a newest backup older than two intervals; with 24 hours
        // that is more than 48 hours ago.
        bool stale = latest is null || DateTime.UtcNow - latest.CreatedAtUtc > interval + interval;

        return new OutletHubBackupStatusDto
        {
            IsEnabled = _options.Enabled,
            IsHealthy = _options.Enabled && !stale && string.IsNullOrWhiteSpace(_lastError),
            IsBackupInProgress = _isRunning,
            BackupDirectory = directory,
            IsLocalOnly = true,
            LastBackupAtUtc = latest?.CreatedAtUtc,
            NextBackupAtUtc = next,
            LastBackupFileName = latest?.FileName ?? string.Empty,
            LastBackupSizeBytes = latest?.SizeBytes ?? 0,
            RetainedBackupCount = backups.Count,
            RetentionDays = Math.Clamp(_options.RetentionDays, 1, 365),
            AvailableDiskSpaceBytes = freeSpace,
            LastError = _lastError
        };
    }

    /// <summary>
    /// Only backups that have both a parsable metadata file and the .bak file it names are
    /// returned, sorted newest first; a missing folder gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<OutletHubBackupItemDto>> GetBackupsAsync(CancellationToken cancellationToken = default)
    {
        string directory = ResolveBackupDirectory();
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var results = new List<OutletHubBackupItemDto>();
        foreach (string metadataPath in Directory.EnumerateFiles(directory, "*" + MetadataSuffix, SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await using var stream = File.OpenRead(metadataPath);
                var metadata = await JsonSerializer.DeserializeAsync<BackupMetadata>(stream, cancellationToken: cancellationToken);
                if (metadata is null)
                {
                    // A metadata file holding JSON null is skipped without recording an error.
                    continue;
                }

                string backupPath = Path.Combine(directory, metadata.FileName);
                if (!File.Exists(backupPath))
                {
                    // Metadata whose backup file is gone is ignored, so a deleted .bak drops out
                    // of the list.
                    continue;
                }

                results.Add(ToDto(metadata, new FileInfo(backupPath)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // One bad metadata file does not stop the listing; only the last such file's name
                // stays in the error.
                _lastError = "A backup metadata file could not be read: " + Path.GetFileName(metadataPath) + ".";
            }
        }

        return results.OrderByDescending(item => item.CreatedAtUtc).ToList();
    }

    /// <summary>
    /// Steps run in a fixed order: back up, verify the media, hash the file, write metadata, then
    /// apply retention. Metadata is written only after verification, so a failed run leaves no
    /// listed backup, and retention runs last so the new backup is counted.
    /// </summary>
    public async Task<OutletHubBackupResultDto> CreateBackupAsync(bool automatic, CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            return Failure("Automated Outlet Hub backups are disabled in configuration.");
        }

        // A zero timeout makes this a non-blocking try; it returns false when another backup holds
        // the gate.
        if (!await _gate.WaitAsync(0, cancellationToken))
        {
            return Failure("A database backup is already in progress.");
        }

        _isRunning = true;
        try
        {
            BackupScope scope = await ReadScopeAsync(cancellationToken);
            // Null tenant or outlet columns mean the Hub is unpaired; this return still passes
            // through the finally block that releases the gate.
            if (scope.ClientTenantId is null || scope.OutletId is null)
            {
                return Failure("Pair the Outlet Hub to a tenant and outlet before creating a backup.");
            }

            string directory = ResolveBackupDirectory();
            Directory.CreateDirectory(directory);
            // Throws IOException when free space is below the minimum, which the catch below turns
            // into a failure result.
            EnsureFreeSpace(directory);

            string outletSegment = SanitizeFilePart(string.IsNullOrWhiteSpace(scope.OutletCode) ? scope.OutletId.Value.ToString() : scope.OutletCode);
            // One timestamp is used for both the file name and CreatedAtUtc, so the name and the
            // metadata agree.
            var timestamp = DateTime.UtcNow;
            // The name embeds tenant, outlet and the UTC time to the second, for example
            // GaldaNo_T3_O12_MAIN_20240101_020000.bak.
            string fileName = $"GaldaNo_T{scope.ClientTenantId}_O{scope.OutletId}_{outletSegment}_{timestamp:yyyyMMdd_HHmmss}.bak";
            string backupPath = Path.Combine(directory, fileName);
            // The database backed up is the Initial Catalog of the configured connection string.
            string databaseName = new SqlConnectionStringBuilder(_connectionString).InitialCatalog;

            await ExecuteBackupAsync(databaseName, backupPath, cancellationToken);
            await VerifySqlBackupAsync(backupPath, cancellationToken);
            string hash = await ComputeSha256Async(backupPath, cancellationToken);
            var storedFile = new FileInfo(backupPath);
            var metadata = new BackupMetadata
            {
                SchemaVersion = 1,
                FileName = fileName,
                CreatedAtUtc = timestamp,
                SizeBytes = storedFile.Length,
                ClientTenantId = scope.ClientTenantId.Value,
                OutletId = scope.OutletId.Value,
                OutletCode = scope.OutletCode,
                DatabaseName = databaseName,
                Sha256 = hash,
                IsAutomatic = automatic,
                IsValidated = true
            };
            await WriteMetadataAsync(directory, metadata, cancellationToken);
            await ApplyRetentionAsync(directory, cancellationToken);
            _lastError = string.Empty;
            return new OutletHubBackupResultDto { IsSuccess = true, Message = automatic ? "Scheduled outlet database backup completed and verified." : "Outlet database backup completed and verified.", Backup = ToDto(metadata, storedFile) };
        }
        catch (Exception exception) when (exception is SqlException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Other exception types are not caught and reach the caller, though the finally still
            // clears the flag and releases the gate.
            _lastError = FriendlyBackupError(exception);
            return Failure("Backup failed: " + _lastError);
        }
        finally
        {
            _isRunning = false;
            _gate.Release();
        }
    }

    /// <summary>
    /// Re-checks a stored backup: the name must be a bare .bak file name, both files must exist,
    /// the metadata's tenant and outlet must match the current pairing, the SHA-256 must match and
    /// SQL Server must verify the media. On success the metadata is rewritten with IsValidated set.
    /// </summary>
    public async Task<OutletHubBackupResultDto> ValidateBackupAsync(string fileName, CancellationToken cancellationToken = default)
    {
        try
        {
            string safeName = Path.GetFileName(fileName);
            // Path.GetFileName strips any directory part, so a name such as ..\x.bak differs from
            // its result and is refused.
            if (!string.Equals(fileName, safeName, StringComparison.Ordinal) || !safeName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            {
                return Failure("The selected backup name is invalid.");
            }

            string directory = ResolveBackupDirectory();
            string backupPath = Path.Combine(directory, safeName);
            string metadataPath = backupPath + MetadataSuffix;
            if (!File.Exists(backupPath) || !File.Exists(metadataPath))
            {
                return Failure("The backup file or its GaldaNo scope metadata is missing.");
            }

            BackupMetadata metadata;
            await using (var stream = File.OpenRead(metadataPath))
            {
                metadata = await JsonSerializer.DeserializeAsync<BackupMetadata>(stream, cancellationToken: cancellationToken)
                           ?? throw new InvalidOperationException("The backup metadata is invalid.");
            }

            BackupScope scope = await ReadScopeAsync(cancellationToken);
            // An unpaired Hub has null ids, which never equal the stored integers, so its backups
            // fail here.
            if (metadata.ClientTenantId != scope.ClientTenantId || metadata.OutletId != scope.OutletId)
            {
                return Failure("This backup belongs to a different tenant or outlet and cannot be used on this Hub.");
            }
            string actualHash = await ComputeSha256Async(backupPath, cancellationToken);
            // Both hex strings are turned into bytes; malformed hex throws FormatException, caught
            // below, and arrays of different lengths compare as unequal.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(metadata.Sha256), Convert.FromHexString(actualHash)))
            {
                return Failure("The backup integrity hash does not match. Do not restore this file.");
            }

            await VerifySqlBackupAsync(backupPath, cancellationToken);
            metadata.IsValidated = true;
            // The metadata file is overwritten with FileMode.Create, keeping every other stored
            // field as read.
            await WriteMetadataAsync(directory, metadata, cancellationToken);
            _lastError = string.Empty;
            return new OutletHubBackupResultDto { IsSuccess = true, Message = "Backup checksum, SQL media and tenant/outlet ownership are valid.", Backup = ToDto(metadata, new FileInfo(backupPath)) };
        }
        catch (Exception exception) when (exception is SqlException or IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or FormatException)
        {
            _lastError = FriendlyBackupError(exception);
            return Failure("Backup validation failed: " + _lastError);
        }
    }

    /// <summary>
    /// Content is returned only when validation succeeds; the whole file is read into memory as one
    /// byte array.
    /// </summary>
    public async Task<(OutletHubBackupResultDto Result, byte[]? Content)> DownloadBackupAsync(string fileName, CancellationToken cancellationToken = default)
    {
        var validation = await ValidateBackupAsync(fileName, cancellationToken);
        if (!validation.IsSuccess)
        {
            return (validation, null);
        }
        try
        {
            // The same bare-name reduction as in validation, so this path matches the file that
            // was just checked.
            string safeName = Path.GetFileName(fileName);
            string outputPath = Path.Combine(ResolveBackupDirectory(), safeName);
            var packageResult = new OutletHubBackupResultDto
            {
                IsSuccess = true,
                Message = "Verified local recovery copy is ready.",
                Backup = validation.Backup
            };
            return (packageResult, await File.ReadAllBytesAsync(outputPath, cancellationToken));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (Failure("The recovery copy could not be read: " + exception.Message), null);
        }
    }

    private static string FriendlyBackupError(Exception exception)
    {
        // SQL error number 262 or a CREATE DATABASE permission message is mapped to a fixed
        // installer hint; any other exception passes its own message through.
        if (exception is SqlException sqlException &&
            (sqlException.Number == 262 ||
             sqlException.Message.Contains("CREATE DATABASE permission denied", StringComparison.OrdinalIgnoreCase)))
        {
            return "SQL backup verification permission is missing. Run the latest GaldaNo Outlet Hub installer as Administrator and choose repair/update, then retry Back up now.";
        }

        return exception.Message;
    }

    private async Task ExecuteBackupAsync(string databaseName, string backupPath, CancellationToken cancellationToken)
    {
        // The database name cannot be passed as a parameter, so it is bracket-quoted with any ]
        // doubled, for example a]b becomes [a]]b].
        string quotedDatabase = "[" + databaseName.Replace("]", "]]", StringComparison.Ordinal) + "]";
        // COPY_ONLY leaves the server's normal backup sequence unaffected, CHECKSUM writes page
        // checksums that the verify step checks again, and INIT overwrites any backup sets already
        // in the file.
        string sql = $"BACKUP DATABASE {quotedDatabase} TO DISK=@BackupPath WITH COPY_ONLY, CHECKSUM, INIT;";
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Allows up to 600 seconds, since large databases can take longer than the default command
        // timeout.
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 600 };
        command.Parameters.Add("@BackupPath", System.Data.SqlDbType.NVarChar, 2048).Value = backupPath;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task VerifySqlBackupAsync(string backupPath, CancellationToken cancellationToken)
    {
        // Connects to master instead of the application database; only the backup file on disk is
        // checked.
        var builder = new SqlConnectionStringBuilder(_connectionString) { InitialCatalog = "master" };
        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqlCommand("RESTORE VERIFYONLY FROM DISK=@BackupPath WITH CHECKSUM;", connection) { CommandTimeout = 600 };
        command.Parameters.Add("@BackupPath", System.Data.SqlDbType.NVarChar, 2048).Value = backupPath;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the single configuration row with Id 1; a missing row throws
    /// InvalidOperationException, which both callers catch as a failure.
    /// </summary>
    private async Task<BackupScope> ReadScopeAsync(CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        const string sql = """
SELECT ClientTenantId, OutletId, OutletCode
FROM dbo.OutletHubConfiguration
WHERE Id=1;
""";
        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("Outlet Hub configuration is not initialized.");
        }

        return new BackupScope(
            reader.IsDBNull(0) ? null : reader.GetInt32(0),
            reader.IsDBNull(1) ? null : reader.GetInt32(1),
            reader.GetString(2));
    }

    /// <summary>
    /// Because the list is newest first, an index at or beyond the maximum marks the oldest extra
    /// backups; any backup older than the retention cutoff is also removed.
    /// </summary>
    private async Task ApplyRetentionAsync(string directory, CancellationToken cancellationToken)
    {
        var backups = await GetBackupsAsync(cancellationToken);
        DateTime cutoff = DateTime.UtcNow.AddDays(-Math.Clamp(_options.RetentionDays, 1, 365));
        // The count is clamped to 2..500; with 5 allowed and 7 present, indices 5 and 6 are
        // deleted.
        int maximum = Math.Clamp(_options.MaximumBackupCount, 2, 500);
        var stale = backups.Where((backup, index) => index >= maximum || backup.CreatedAtUtc < cutoff).ToList();

        foreach (var backup in stale)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string backupPath = Path.Combine(directory, backup.FileName);
            // The backup and its metadata file are deleted together so no orphan metadata remains
            // to be listed.
            File.Delete(backupPath);
            File.Delete(backupPath + MetadataSuffix);
        }
    }

    private async Task WriteMetadataAsync(string directory, BackupMetadata metadata, CancellationToken cancellationToken)
    {
        string metadataPath = Path.Combine(directory, metadata.FileName + MetadataSuffix);
        // FileMode.Create truncates an existing metadata file, which is how ValidateBackupAsync
        // updates one.
        await using var stream = new FileStream(metadataPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, metadata, new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
    }

    /// <summary>
    /// An empty setting falls back to a Backups folder under the common application data folder;
    /// otherwise environment variables are expanded and the path is made absolute.
    /// </summary>
    private string ResolveBackupDirectory()
    {
        string configuredDirectory = _options.Directory;
        // Runs on the raw setting before expansion, and EnsureLocalBackupDirectory repeats the UNC
        // check afterward, since an expanded variable can turn into a network path.
        EnsureConfiguredDestinationIsLocal(configuredDirectory);
        string directory = string.IsNullOrWhiteSpace(configuredDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syrenix Software", "GaldaNo Outlet Hub", "Backups")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredDirectory));

        // With LocalOnly false every call that resolves the folder throws, including listing and
        // status.
        if (!_options.LocalOnly)
        {
            throw new InvalidOperationException("Outlet Hub recovery is local-only. Set OutletHubBackup:LocalOnly to true.");
        }
        EnsureLocalBackupDirectory(directory);

        return directory;
    }

    private static void EnsureConfiguredDestinationIsLocal(string configuredDirectory)
    {
        // A plain drive path such as C:\Backups parses as a file URI and passes, while http or
        // https addresses are refused.
        if (Uri.TryCreate(configuredDirectory, UriKind.Absolute, out var destinationUri) && !destinationUri.IsFile)
        {
            throw new InvalidOperationException("Cloud or HTTP backup destinations are not allowed. Choose a folder on the Outlet Hub computer.");
        }

        if (configuredDirectory.StartsWith(@"\\", StringComparison.Ordinal) || configuredDirectory.StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Network backup destinations are not allowed. Choose a folder on the Outlet Hub computer.");
        }
    }

    private static void EnsureLocalBackupDirectory(string directory)
    {
        if (directory.StartsWith(@"\\", StringComparison.Ordinal) || directory.StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Network backup destinations are not allowed. Choose a folder on the Outlet Hub computer.");
        }

        string? root = Path.GetPathRoot(directory);
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException("The local backup directory is invalid.");
        }

        try
        {
            // Catches mapped drive letters, whose paths look local but have the Network drive
            // type.
            var drive = new DriveInfo(root);
            if (drive.DriveType == DriveType.Network)
            {
                throw new InvalidOperationException("Mapped network drives are not allowed for Outlet Hub recovery. Choose a local disk.");
            }
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException("The local backup drive is invalid.");
        }
    }

    private void EnsureFreeSpace(string directory)
    {
        long free = GetAvailableSpace(directory);
        // The floor is 256 MB, so a setting of 100 still requires 268,435,456 bytes; an unknown
        // free space of -1 skips the check.
        long required = Math.Max(256, _options.MinimumFreeSpaceMb) * 1024L * 1024L;
        if (free >= 0 && free < required)
        {
            throw new IOException($"Backup stopped because less than {_options.MinimumFreeSpaceMb:N0} MB is free.");
        }
    }

    /// <summary>
    /// Returns -1 on any failure instead of throwing, so status reporting still works when the
    /// drive cannot be queried.
    /// </summary>
    private static long GetAvailableSpace(string directory)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(directory));
            return string.IsNullOrWhiteSpace(root) ? -1 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return -1;
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        // A 1 MB buffer with asynchronous reads streams large backup files through the hash
        // without loading them into memory.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Produces uppercase hex, the form stored in metadata and decoded again during validation.
        return Convert.ToHexString(hash);
    }

    private static string SanitizeFilePart(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and spaces become dashes and outer dashes are trimmed, so
        // Main St/1 becomes Main-St-1.
        return new string(value.Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Replace(' ', '-').Trim('-');
    }

    private static OutletHubBackupItemDto ToDto(BackupMetadata metadata, FileInfo file) => new()
    {
        FileName = metadata.FileName,
        CreatedAtUtc = metadata.CreatedAtUtc,
        SizeBytes = file.Exists ? file.Length : metadata.SizeBytes,
        ClientTenantId = metadata.ClientTenantId,
        OutletId = metadata.OutletId,
        OutletCode = metadata.OutletCode,
        DatabaseName = metadata.DatabaseName,
        Sha256 = metadata.Sha256,
        IsAutomatic = metadata.IsAutomatic,
        IsValidated = metadata.IsValidated
    };

    private static OutletHubBackupResultDto Failure(string message) => new() { IsSuccess = false, Message = message };

    /// <summary>
    /// Nullable ids because the configuration row can exist before the Hub is paired.
    /// </summary>
    private sealed record BackupScope(int? ClientTenantId, int? OutletId, string OutletCode);

    /// <summary>
    /// Serialized as the indented JSON metadata file beside each backup; CreateBackupAsync writes
    /// SchemaVersion 1 and IsValidated true once the media check has passed.
    /// </summary>
    private sealed class BackupMetadata
    {
        public int SchemaVersion { get; set; }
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
}
