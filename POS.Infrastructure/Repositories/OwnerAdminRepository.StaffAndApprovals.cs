/*
 * Saves staff users, deletes them, lists and saves approval rules, and creates and redeems
 * credit-approval OTPs. Each operation sends raw ADO.NET commands or SQL batches over the EF Core
 * context's connection, with parameters bound through Add. The public methods open that connection
 * through EnsureOpenAsync and map returned rows through ReadStaffUser, ReadApprovalRule,
 * ReadApprovalOtpRequest or ReadApprovalValidation. A new staff user is saved in a serializable
 * transaction that first runs a locking subscription capacity check. An OTP request stores only a
 * hash and a protected copy of the code, and queues one SMS outbox row per approver phone.
 * Validation either consumes a matching request once or counts a failed attempt, and writes an
 * audit row in both cases.
 */
using System.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// Id 0 means create; any other Id goes to the same procedure as an update. A super admin names
    /// the tenant in the request, while other users are limited to their own tenant.
    /// </summary>
    public async Task<StaffUserDto> SaveStaffUserAsync(StaffUserUpsertDto request, CancellationToken cancellationToken = default)
    {
        await EnsureOpenAsync(cancellationToken);
        // Only creates get a serializable transaction, because only they must pass the capacity
        // check. Updates run with no transaction, so the command's Transaction stays null.
        var transaction = request.Id == 0
            ? await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken)
            : null;
        try
        {
            var clientTenantId = currentUser.IsSuperAdmin ? request.ClientTenantId : currentUser.ClientTenantId;
            // The check runs on the same transaction as the insert, so its update locks on the
            // subscription and active-user rows are held until commit. With MaxUsers 5 and 4
            // active users, two concurrent creates cannot both see 4 and both succeed; the second
            // waits and then sees 5.
            if (request.Id == 0) await EnsureSubscriptionCapacityAsync(clientTenantId, "User", transaction!.GetDbTransaction(), cancellationToken);
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.Transaction = transaction?.GetDbTransaction();
        command.CommandText = "dbo.usp_OwnerAdmin_UpsertStaffUser";
        command.CommandType = CommandType.StoredProcedure;
        Add(command, "@Id", request.Id); Add(command, "@FullName", request.FullName.Trim());
        Add(command, "@UserName", request.UserName.Trim()); Add(command, "@PhoneNumber", request.PhoneNumber.Trim());
        // Unlike the other text fields, the password is sent untrimmed. A blank password or PIN is
        // sent as NULL rather than as an empty string.
        Add(command, "@Email", request.Email.Trim()); Add(command, "@Password", string.IsNullOrWhiteSpace(request.Password) ? DBNull.Value : request.Password);
        Add(command, "@Pin", string.IsNullOrWhiteSpace(request.Pin) ? DBNull.Value : request.Pin.Trim());
        Add(command, "@RoleId", request.RoleId);
        Add(command, "@IsActive", request.IsActive);
        // Outlet ids are de-duplicated and sent as one comma-separated string. For example, [3, 5,
        // 3] becomes "3,5", and an empty list becomes "".
        Add(command, "@OutletIds", string.Join(',', request.OutletIds.Distinct()));
        // For a super admin with no tenant in the request, NULL is sent.
        Add(command, "@ClientTenantId", currentUser.IsSuperAdmin ? request.ClientTenantId.HasValue ? request.ClientTenantId.Value : DBNull.Value : TenantScope);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // The procedure must return the saved row. If it does not, the exception skips the commit
        // and the finally block disposes the uncommitted transaction, which rolls it back.
        if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("Staff user was not saved.");
        var result = ReadStaffUser(reader);
        // The reader is closed before committing, because the connection is busy while a reader is
        // open.
        await reader.DisposeAsync();
        if (transaction is not null) await transaction.CommitAsync(cancellationToken);
        return result;
        }
        finally { if (transaction is not null) await transaction.DisposeAsync(); }
    }

    /// <summary>
    /// Throws BusinessRuleException when the tenant has no operational subscription, or when its
    /// active outlet or user count has reached the plan limit. Any capacity type other than
    /// "Outlet" is checked against MaxUsers. The caller must pass an open transaction so the locks
    /// taken here last until it ends.
    /// </summary>
    private async Task EnsureSubscriptionCapacityAsync(int? clientTenantId, string capacityType, System.Data.Common.DbTransaction transaction, CancellationToken cancellationToken)
    {
        // A missing, zero or negative tenant id is rejected before any SQL runs.
        if (!clientTenantId.HasValue || clientTenantId.Value <= 0) throw new BusinessRuleException("The operation is not linked to a client subscription.");
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.Transaction = transaction;
        // Picks one subscription by priority: Active, then GracePeriod, PastDue, Trial, then any
        // other status, with the newest UpdatedAt breaking ties. PastDue and GracePeriod pass
        // until GraceEndsAt, and Trial and Active pass until EndsAt; a NULL date never expires. A
        // Maximum of 0 or NULL means unlimited. Otherwise, with MaxOutlets 3 and 3 active outlets,
        // the check throws.
        command.CommandText = @"DECLARE @Status nvarchar(30),@EndsAt datetime2,@GraceEndsAt datetime2,@Maximum int,@Current int;
SELECT TOP(1) @Status=Status,@EndsAt=EndsAt,@GraceEndsAt=GraceEndsAt,
 @Maximum=CASE WHEN @CapacityType=N'Outlet' THEN MaxOutlets ELSE MaxUsers END
FROM dbo.TenantSubscriptions WITH(UPDLOCK,HOLDLOCK)
WHERE ClientTenantId=@ClientTenantId
ORDER BY CASE Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,UpdatedAt DESC;

IF @Status IS NULL THROW 51000,'This client does not have a subscription.',1;
IF @Status NOT IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
    THROW 51000,'This subscription is not operational. Ask Super Admin to review it.',1;
IF @Status IN(N'PastDue',N'GracePeriod') AND @GraceEndsAt IS NOT NULL AND @GraceEndsAt<SYSUTCDATETIME()
    THROW 51000,'The subscription grace period has ended. New resources cannot be created.',1;
IF @Status IN(N'Trial',N'Active') AND @EndsAt IS NOT NULL AND @EndsAt<SYSUTCDATETIME()
    THROW 51000,'The subscription period has ended. Renew it before creating new resources.',1;

SET @Current=CASE WHEN @CapacityType=N'Outlet'
 THEN (SELECT COUNT(*) FROM dbo.Outlets WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND IsActive=1)
 ELSE (SELECT COUNT(*) FROM dbo.AuthUsers WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND IsActive=1) END;
IF @Maximum>0 AND @Current>=@Maximum
    THROW 51000,'The subscription capacity has been reached. Upgrade the plan or increase its limit.',1;";
        Add(command, "@ClientTenantId", clientTenantId.Value); Add(command, "@CapacityType", capacityType);
        // Only error 51000, the number every THROW in the batch uses, becomes a
        // BusinessRuleException carrying the SQL message; any other SQL error propagates
        // unchanged.
        try { await command.ExecuteNonQueryAsync(cancellationToken); }
        catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 51000)
        {
            // "Outlet" in any letter case gives the title "outlet"; every other type gives "user".
            var resource = capacityType.Equals("Outlet", StringComparison.OrdinalIgnoreCase) ? "outlet" : "user";
            throw new BusinessRuleException(ex.Message, $"Cannot create another {resource}");
        }
    }

    /// <summary>
    /// Deletes within the caller's tenant scope. Nothing is read back, so a delete that matches no
    /// row still returns normally.
    /// </summary>
    public async Task DeleteStaffUserAsync(int id, CancellationToken cancellationToken = default)
    {
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.CommandText = "dbo.usp_OwnerAdmin_DeleteStaffUser"; command.CommandType = CommandType.StoredProcedure;
        Add(command, "@Id", id); Add(command, "@ClientTenantId", TenantScope);
        await EnsureOpenAsync(cancellationToken);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads every row the procedure returns, without passing a tenant, and gives an empty list
    /// when there are none.
    /// </summary>
    public async Task<List<ApprovalRuleDto>> GetApprovalRulesAsync(CancellationToken cancellationToken = default)
    {
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.CommandText = "dbo.usp_OwnerAdmin_GetApprovalRules"; command.CommandType = CommandType.StoredProcedure;
        await EnsureOpenAsync(cancellationToken);
        var rules = new List<ApprovalRuleDto>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) rules.Add(ReadApprovalRule(reader));
        return rules;
    }

    /// <summary>
    /// A missing approver role is sent as NULL. The procedure must return the saved row, or an
    /// InvalidOperationException is thrown.
    /// </summary>
    public async Task<ApprovalRuleDto> SaveApprovalRuleAsync(ApprovalRuleUpsertDto request, CancellationToken cancellationToken = default)
    {
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.CommandText = "dbo.usp_OwnerAdmin_SaveApprovalRule"; command.CommandType = CommandType.StoredProcedure;
        Add(command, "@Id", request.Id); Add(command, "@ActionCode", request.ActionCode.Trim());
        Add(command, "@RequiresApproval", request.RequiresApproval);
        Add(command, "@ApproverRoleId", request.ApproverRoleId.HasValue ? request.ApproverRoleId.Value : DBNull.Value);
        Add(command, "@IsActive", request.IsActive);
        await EnsureOpenAsync(cancellationToken);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("Approval rule was not saved.");
        return ReadApprovalRule(reader);
    }

    public async Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default)
    {
        // The amount must be above zero, at most 9999999999999999.99, and have no more than two
        // decimals. For example, 12.345 rounds to 12.35, which differs, so it is rejected, while
        // 12.30 passes.
        if (request.Amount <= 0 || request.Amount > 9999999999999999.99M || decimal.Round(request.Amount,2)!=request.Amount)
            throw new InvalidOperationException("Credit approval amount must be positive and have at most two decimal places.");
        // Non-super-admins who have assigned outlets must target one of them. A user with an empty
        // outlet list is not restricted here.
        if (!currentUser.IsSuperAdmin && currentUser.OutletIds.Count > 0 &&
            !currentUser.OutletIds.Contains(request.OutletId))
            throw new UnauthorizedAccessException("This outlet is not assigned to you.");

        // The upper bound of GetInt32 is exclusive, so the code lies in 100000..999999 and always
        // has six digits.
        var otpCode = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Throws when no data protection provider is available. The protected copy is stored with
        // the request and set to NULL once the request is consumed.
        var protectedOtp = (dataProtectionProvider ?? throw new InvalidOperationException("OTP encryption is not configured."))
            .CreateProtector("Galdano.CreditApprovalOtp.v1").Protect(otpCode);
        // The id is made here so it can go into the SMS payload and into the stored hash before
        // the row exists.
        var approvalId = Guid.NewGuid();
        // A separate purpose string means the SMS payload and the stored OTP copy cannot be
        // unprotected with each other's protector.
        var smsProtector = dataProtectionProvider.CreateProtector("Galdano.SmsPayload.v1");
        var PayloadAmount = request.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The payload is a JSON array of the code, the id as 32 hex digits without dashes, and the
        // amount with two decimals, so 1500 becomes "1500.00".
        var smsPayload = smsProtector.Protect(System.Text.Json.JsonSerializer.Serialize(new[]{otpCode,approvalId.ToString("N"),PayloadAmount}));
        // A transaction is started only when none is active, and only that owned one is committed
        // here. If an exception occurs first, disposing it rolls back both inserts.
        await using var ownedTransaction = context.Database.CurrentTransaction is null ? await context.Database.BeginTransactionAsync(cancellationToken) : null;
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        // The batch resolves the outlet name and, when no tenant is given, takes the outlet's
        // tenant. It needs an active rule for the action that requires approval and has an
        // approver role. It lists approver-role staff at the outlet, falling back to the role
        // name. It stores a SHA-256 hex hash of id plus code, queues one outbox row per distinct
        // phone, and adds the tenant contact phone when the role code is OWNER. Its THROW errors
        // surface as SqlException.
        command.CommandText = @"DECLARE @RuleId int;
DECLARE @ActionName nvarchar(120);
DECLARE @ApproverRoleId int;
DECLARE @ApproverRoleName nvarchar(80) = N'';
DECLARE @OutletName nvarchar(140) = N'';
DECLARE @ResolvedClientTenantId int = @ClientTenantId;
DECLARE @Recipients nvarchar(500) = N'';

SELECT @OutletName = o.Name,
       @ResolvedClientTenantId = COALESCE(@ResolvedClientTenantId, o.ClientTenantId)
FROM dbo.Outlets o
WHERE o.Id = @OutletId
  AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

SELECT @RuleId = ar.Id,
       @ActionName = ar.ActionName,
       @ApproverRoleId = ar.ApproverRoleId,
       @ApproverRoleName = COALESCE(r.Name, N'')
FROM dbo.ApprovalRules ar
LEFT JOIN dbo.Roles r ON r.Id = ar.ApproverRoleId
WHERE ar.ActionCode = @ActionCode
  AND ar.IsActive = 1
  AND ar.RequiresApproval = 1;

IF @RuleId IS NULL OR @ApproverRoleId IS NULL
    THROW 51000, 'Credit approval role is not configured. Open Owner Admin > Approval Rules and choose an approver role for credit payment.', 1;

IF @OutletName = N''
    THROW 51000, 'Selected outlet was not found for this client.', 1;

SELECT @Recipients = COALESCE(STRING_AGG(CONVERT(nvarchar(max), su.FullName), N', '), N'')
FROM dbo.StaffUsers su
INNER JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId = su.Id
WHERE su.IsActive = 1
  AND su.RoleId = @ApproverRoleId
  AND suo.OutletId = @OutletId
  AND (@ResolvedClientTenantId IS NULL OR su.ClientTenantId = @ResolvedClientTenantId);

IF @Recipients = N''
    SET @Recipients = @ApproverRoleName;

INSERT INTO dbo.ApprovalOtpRequests
(
    Id, ClientTenantId, ApprovalRuleId, ActionCode, ActionName, ApproverRoleId, ApproverRoleName,
    OutletId, OutletName, BillToken, TableCode, CustomerName, Amount, Reason, OtpCode, ProtectedOtp,
    RecipientSummary, RequestedByUserId, RequestedByStaffUserId, RequestedByName, ExpiresAt, CreatedAt
)
VALUES
(
    @Id, @ResolvedClientTenantId, @RuleId, @ActionCode, @ActionName, @ApproverRoleId, @ApproverRoleName,
    @OutletId, @OutletName, COALESCE(@BillToken, N''), COALESCE(@TableCode, N''), COALESCE(@CustomerName, N''),
    @Amount, COALESCE(@Reason, N''), CONVERT(varchar(64),HASHBYTES('SHA2_256',CONCAT(CONVERT(nvarchar(36),@Id),@OtpCode)),2), @ProtectedOtp, @Recipients, @RequestedByUserId, @RequestedByStaffUserId,
    COALESCE(@RequestedByName, N''), @ExpiresAt, SYSUTCDATETIME()
);

INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,EventKey,SecretPayload,ExpiresAt)
SELECT @ResolvedClientTenantId,@OutletId,'ZB_CREDIT_APPROVAL_AMOUNT_OTP',p.Phone,@OutletName,
 CONCAT('credit:',CONVERT(nvarchar(36),@Id),':',p.Phone),@SmsPayload,@ExpiresAt
FROM (
 SELECT DISTINCT su.PhoneNumber Phone FROM dbo.StaffUsers su
 JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId=su.Id
 WHERE su.IsActive=1 AND su.RoleId=@ApproverRoleId AND suo.OutletId=@OutletId AND su.ClientTenantId=@ResolvedClientTenantId
 UNION
 SELECT c.ContactPhone FROM dbo.ClientTenants c JOIN dbo.Roles r ON r.Id=@ApproverRoleId
 WHERE c.Id=@ResolvedClientTenantId AND c.IsActive=1 AND UPPER(r.Code)='OWNER'
) p WHERE LEN(p.Phone)>0;

SELECT Id, ActionCode, ActionName, ApproverRoleName, OutletName, BillToken, CustomerName, Amount,
       Reason, CAST('' AS nvarchar(8)) OtpCode, RecipientSummary, ExpiresAt, CreatedAt
FROM dbo.ApprovalOtpRequests
WHERE Id = @Id;";
        Add(command, "@Id", approvalId);
        Add(command, "@SmsPayload", smsPayload);
        Add(command, "@ActionCode", request.ActionCode.Trim());
        Add(command, "@OutletId", request.OutletId);
        Add(command, "@BillToken", string.IsNullOrWhiteSpace(request.BillToken) ? DBNull.Value : request.BillToken.Trim());
        Add(command, "@TableCode", string.IsNullOrWhiteSpace(request.TableCode) ? DBNull.Value : request.TableCode.Trim());
        Add(command, "@CustomerName", string.IsNullOrWhiteSpace(request.CustomerName) ? DBNull.Value : request.CustomerName.Trim());
        Add(command, "@Amount", request.Amount);
        Add(command, "@Reason", string.IsNullOrWhiteSpace(request.Reason) ? DBNull.Value : request.Reason.Trim());
        // The plain code is sent only so the SQL can hash it. The OtpCode column holds the hash,
        // and the returned row blanks OtpCode.
        Add(command, "@OtpCode", otpCode);
        Add(command, "@ProtectedOtp", protectedOtp);
        // Expiry is set five minutes ahead on the application clock, but validation compares it
        // with the database server's UTC time.
        Add(command, "@ExpiresAt", DateTime.UtcNow.AddMinutes(5));
        Add(command, "@RequestedByUserId", currentUser.UserId.HasValue ? currentUser.UserId.Value : DBNull.Value);
        Add(command, "@RequestedByStaffUserId", currentUser.StaffUserId.HasValue ? currentUser.StaffUserId.Value : DBNull.Value);
        Add(command, "@RequestedByName", currentUser.DisplayName);
        // When TenantScope is NULL, the SQL applies no tenant filter and takes the tenant from the
        // outlet.
        Add(command, "@ClientTenantId", TenantScope);
        await EnsureOpenAsync(cancellationToken);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // A missing result row raises InvalidOperationException before the commit, so an owned
        // transaction rolls back.
        if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("Approval OTP was not created.");
        var result = ReadApprovalOtpRequest(reader);
        await reader.DisposeAsync(); if(ownedTransaction is not null) await ownedTransaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Redeems an OTP request once, or else counts a failed attempt; an audit row is written either
    /// way. The batch opens its own transaction with XACT_ABORT, so any error rolls back both the
    /// update and the audit insert. ApprovedByStaffUserId is never set and comes back NULL, and
    /// ApprovedByName holds the stored approver role name.
    /// </summary>
    private async Task<ApprovalValidationResultDto> ValidateApprovalOtpCoreAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken)
    {
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        // The first SELECT takes update locks on the request row, so two concurrent redemptions
        // run one after the other and only the first finds ConsumedAt NULL. A wrong code,
        // mismatched field, expiry, prior use or fifth failure all give the same message. Failures
        // increment FailedAttempts only up to 5, after which even the correct code is refused.
        command.CommandText = @"SET XACT_ABORT ON;
BEGIN TRANSACTION;

DECLARE @IsApproved bit = 0;
DECLARE @Message nvarchar(250) = N'Invalid or expired approval OTP.';
DECLARE @ActionName nvarchar(120) = @ActionCode;
DECLARE @ApprovedByName nvarchar(120) = N'';
DECLARE @ApprovedByStaffUserId int = NULL;
DECLARE @RuleId int = NULL;
DECLARE @ResolvedClientTenantId int = @ClientTenantId;
DECLARE @OutletName nvarchar(140) = N'';

SELECT @ActionName = ActionName,
       @RuleId = ApprovalRuleId,
       @OutletName = OutletName,
       @ResolvedClientTenantId = COALESCE(@ResolvedClientTenantId, ClientTenantId),
       @ApprovedByName = ApproverRoleName
FROM dbo.ApprovalOtpRequests WITH(UPDLOCK,HOLDLOCK)
WHERE Id = @RequestId
  AND ActionCode = @ActionCode
  AND OutletId = @OutletId
  AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

IF EXISTS
(
    SELECT 1
    FROM dbo.ApprovalOtpRequests
    WHERE Id = @RequestId
      AND ActionCode = @ActionCode
      AND OutletId = @OutletId
      AND OtpCode = CONVERT(varchar(64),HASHBYTES('SHA2_256',CONCAT(CONVERT(nvarchar(36),@RequestId),@OtpCode)),2)
      AND FailedAttempts < 5
      AND Amount = @Amount AND CustomerName = @CustomerName
      AND BillToken = COALESCE(@BillToken,N'') AND TableCode = COALESCE(@TableCode,N'')
      AND EXISTS(SELECT RequestedByUserId, RequestedByStaffUserId INTERSECT SELECT @RequestingUserId, @RequestingStaffUserId)
      AND ConsumedAt IS NULL
      AND ExpiresAt >= SYSUTCDATETIME()
      AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
)
BEGIN
    UPDATE dbo.ApprovalOtpRequests
    SET ConsumedAt = SYSUTCDATETIME(), ProtectedOtp = NULL
    WHERE Id = @RequestId;

    SET @IsApproved = 1;
    SET @Message = N'Credit payment approved by OTP.';
END
ELSE
    UPDATE dbo.ApprovalOtpRequests SET FailedAttempts=FailedAttempts+1
    WHERE Id=@RequestId AND FailedAttempts<5 AND ConsumedAt IS NULL
      AND (@ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId);

INSERT INTO dbo.ApprovalAuditLogs
(
    ClientTenantId, ApprovalRuleId, ActionCode, ActionName, IsRequired, IsApproved,
    ApprovedByStaffUserId, ApprovedByName, OutletId, OutletName, BillToken, TableCode,
    Message, Reason, CreatedAt
)
VALUES
(
    @ResolvedClientTenantId, @RuleId, @ActionCode, @ActionName, CAST(1 AS bit), @IsApproved,
    @ApprovedByStaffUserId, COALESCE(@ApprovedByName, N''), @OutletId, COALESCE(@OutletName, N''),
    COALESCE(@BillToken, N''), COALESCE(@TableCode, N''), @Message, COALESCE(@Reason, N''), SYSUTCDATETIME()
);

COMMIT TRANSACTION;

SELECT CAST(1 AS bit) AS IsRequired,
       @IsApproved AS IsApproved,
       @ApprovedByStaffUserId AS ApprovedByStaffUserId,
       COALESCE(@ApprovedByName, N'') AS ApprovedByName,
       @ActionName AS ActionName,
       @Message AS Message;";
        // Every field bound here must match what was stored at creation, including the requesting
        // user and staff user, compared so that a missing id matches a missing id, so a code cannot
        // be redeemed by another user or for a different amount, customer, bill or table.
        Add(command, "@RequestId", request.RequestId);
        // The amount must equal the stored amount exactly, so 100.00 does not match a request made
        // for 100.50.
        Add(command, "@Amount", request.Amount);
        // A blank name trims to "", which matches the "" stored when the request was created
        // without a customer.
        Add(command, "@CustomerName", request.CustomerName.Trim());
        Add(command, "@RequestingUserId", currentUser.UserId.HasValue ? currentUser.UserId.Value : DBNull.Value);
        Add(command, "@RequestingStaffUserId", currentUser.StaffUserId.HasValue ? currentUser.StaffUserId.Value : DBNull.Value);
        Add(command, "@ActionCode", request.ActionCode.Trim());
        // Only the trimmed plain code is sent; the SQL hashes it with the request id and compares
        // that with the stored hash.
        Add(command, "@OtpCode", request.OtpCode.Trim());
        Add(command, "@OutletId", request.OutletId);
        // A blank bill token or table code is sent as NULL, and the SQL turns it into "" to match
        // how creation stored it.
        Add(command, "@BillToken", string.IsNullOrWhiteSpace(request.BillToken) ? DBNull.Value : request.BillToken.Trim());
        Add(command, "@TableCode", string.IsNullOrWhiteSpace(request.TableCode) ? DBNull.Value : request.TableCode.Trim());
        Add(command, "@Reason", string.IsNullOrWhiteSpace(request.Reason) ? DBNull.Value : request.Reason.Trim());
        Add(command, "@ClientTenantId", TenantScope);
        await EnsureOpenAsync(cancellationToken);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // If no row comes back, a not-approved result is returned instead of an exception.
        if (!await reader.ReadAsync(cancellationToken))
            return new ApprovalValidationResultDto { IsRequired = true, IsApproved = false, Message = "Approval OTP could not be verified." };
        return ReadApprovalValidation(reader);
    }

}
