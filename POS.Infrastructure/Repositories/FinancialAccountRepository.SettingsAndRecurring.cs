/*
 * Wraps finance setting saves and recurring expense rule changes in units passed to InTransaction.
 * Each unit checks the optional operational guard for the outlet, takes a per-tenant, per-outlet
 * application lock, reads a "before" row, applies the change and reads or builds an "after" row.
 * The optional recorder then receives both rows as a snapshot. Settings are keyed by natural
 * values such as payment method, budget period or statement date, plus account code. Recurring
 * rules are keyed by sync id and upserted through a single MERGE. Posting a recurring occurrence
 * derives a repeatable operation id from the rule and its run date.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace POS.Infrastructure.Repositories
{
    public partial class FinancialAccountRepository : IFinancialAccountRepository
    {
        /// <summary>
        /// Runs the reversal and the snapshot in one InTransaction unit. SingleAsync throws if the
        /// operation id does not exist for this tenant, so nothing is reversed for a foreign or
        /// missing operation.
        /// </summary>
        private async Task CaptureFinancialReversalAsync(int tenant, long id, string reason, string actor, CancellationToken ct)
        {
            await InTransaction(async () =>
            {
                // This first read is needed only for OutletId, so the guard can be checked before
                // anything changes.
                var identity = await db.Database.SqlQuery<ReversalIdentity>(
                    $@"SELECT OperationId,OutletId,ReversedAt FROM dbo.FinancialOperations WHERE Id={id} AND ClientTenantId={tenant}").SingleAsync(ct);
                if (operationalGuard != null) await operationalGuard.EnsureCloudWriteAllowedAsync(identity.OutletId, ct);
                await ReverseStructuredCoreAsync(tenant, id, reason, actor, ct);
                // Re-read after the reversal so the snapshot carries the ReversedAt value written
                // by ReverseStructuredCoreAsync, not the value from before.
                identity = await db.Database.SqlQuery<ReversalIdentity>(
                    $@"SELECT OperationId,OutletId,ReversedAt FROM dbo.FinancialOperations WHERE Id={id} AND ClientTenantId={tenant}").SingleAsync(ct);
                if (recorder != null)
                    await recorder.RecordAsync("FinancialOperation", "Snapshot", identity.OperationId.ToString(), new OutletFinancialSnapshotDto
                    {
                        OperationId = identity.OperationId,
                        OutletId = identity.OutletId,
                        ClientTenantId = tenant,
                        Actor = actor,
                        ReversalReason = reason,
                        ReversedAt = identity.ReversedAt,
                        Postings = await ReadOperationPostingsAsync(tenant, identity.OperationId, ct)
                    }, ct);
            }, ct);
        }
        /// <summary>
        /// A payment mapping is identified by payment method. CaptureSettingAsync fills in the
        /// account code, but the mapping query does not filter on it.
        /// </summary>
        public Task SaveMappingAsync(int tenantId, PaymentAccountMappingDto r, string user, CancellationToken token = default)
            => CaptureSettingAsync(tenantId, r.OutletId, r.FinancialAccountId, "PaymentMapping",
                new OutletFinanceSettingRow { PaymentMethod = r.PaymentMethod },
                () => SaveMappingCoreAsync(tenantId, r, user, token), token);

        /// <summary>
        /// Both dates are cut to .Date because ReadSettingAsync matches PeriodStart and PeriodEnd
        /// by equality. A time part would make the before and after reads miss the row.
        /// </summary>
        public Task SaveBudgetAsync(int tenantId, FinancialBudgetDto r, CancellationToken token = default)
            => CaptureSettingAsync(tenantId, r.OutletId, r.FinancialAccountId, "Budget",
                new OutletFinanceSettingRow { StartDate = r.PeriodStart.Date, EndDate = r.PeriodEnd.Date },
                () => SaveBudgetCoreAsync(tenantId, r, token), token);

        /// <summary>
        /// The reconciliation DTO carries no outlet, so it is taken from the account. SingleAsync
        /// throws if the account is not in this tenant.
        /// </summary>
        public async Task SaveReconciliationAsync(int tenantId, BankReconciliationSaveDto r, string user, CancellationToken token = default)
        {
            var outlet = await db.FinancialAccounts.Where(x => x.ClientTenantId == tenantId && x.Id == r.FinancialAccountId)
                .Select(x => x.OutletId).SingleAsync(token);
            // Accounts with no outlet, or a zero or negative outlet id, are rejected because the
            // lock and the setting queries are all scoped per outlet.
            if (outlet is null || outlet <= 0) throw new InvalidOperationException("Select a bank account owned by an outlet.");
            await CaptureSettingAsync(tenantId, outlet.Value, r.FinancialAccountId, "BankReconciliation",
                new OutletFinanceSettingRow { StartDate = r.StatementDate.Date },
                () => SaveReconciliationCoreAsync(tenantId, r, user, token), token);
        }

        /// <summary>
        /// The order matters: guard, resolve code, lock, read before, save, read after, record.
        /// Taking the lock before the first read keeps another writer from changing the row between
        /// the before and after reads. The passed key is mutated, since AccountCode is set here.
        /// </summary>
        private Task CaptureSettingAsync(int tenant, int outlet, int accountId, string kind, OutletFinanceSettingRow key,
            Func<Task> save, CancellationToken ct)
        {
            return InTransaction(async () =>
            {
                if (operationalGuard != null) await operationalGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
                // SingleAsync also proves the account belongs to this tenant and outlet, throwing
                // otherwise. The resolved code is what the Budget and BankReconciliation queries
                // filter on.
                key.AccountCode = await db.FinancialAccounts.Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.Id == accountId).Select(x => x.Code).SingleAsync(ct);
                await LockSettingAsync(tenant, outlet, ct);
                // Before may be null when the setting is being created. After must exist, or the
                // save is treated as failed and the transaction unit throws.
                var before = await ReadSettingAsync(tenant, outlet, kind, key, ct);
                await save();
                var after = await ReadSettingAsync(tenant, outlet, kind, key, ct) ?? throw new InvalidOperationException("Financial setting was not saved.");
                if (recorder != null)
                    await recorder.RecordAsync("FinanceSetting", "Snapshot", kind, new OutletFinanceSettingSnapshotDto
                    {
                        ClientTenantId = tenant,
                        OutletId = outlet,
                        Kind = kind,
                        Before = before,
                        After = after
                    }, ct);
            }, ct);
        }

        /// <summary>
        /// Takes an exclusive SQL Server application lock owned by the transaction, so it must be
        /// called inside an open transaction and holds until commit or rollback. The resource name
        /// joins tenant and outlet, for example tenant 3 and outlet 7 give the suffix ":3:7".
        /// Settings and recurring rules for that outlet therefore share one lock. A negative
        /// result, such as after the 10000 ms timeout, raises error 51000.
        /// </summary>
        public Task LockSettingAsync(int tenant, int outlet, CancellationToken ct)
            => db.Database.ExecuteSqlInterpolatedAsync($@"DECLARE @result int,@resource nvarchar(255)=CONCAT(N'GaldaNo.FinanceSettings:',{tenant},N':',{outlet});
EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @result<0 THROW 51000,'Financial settings are busy. Retry this change.',1;", ct);

        public Task<OutletFinanceSettingRow?> ReadSettingAsync(int tenant, int outlet, string kind, OutletFinanceSettingRow key, CancellationToken ct)
        {
            // Every branch projects the same column list into OutletFinanceSettingRow. Columns a
            // kind does not have are filled with fixed placeholders of matching SQL types so one
            // row type can serve all three kinds. An unknown kind throws before any query runs.
            FormattableString sql = kind switch
            {
                "PaymentMapping" => $@"SELECT a.Code AccountCode,m.PaymentMethod,CONVERT(datetime2,'0001-01-01') StartDate,CONVERT(datetime2,'0001-01-01') EndDate,
CONVERT(decimal(18,2),0) Amount,CONVERT(decimal(18,2),0) LedgerBalance,CONVERT(decimal(18,2),0) Difference,N'' Status,N'' Note,m.UpdatedBy Actor,
CONVERT(datetime2,NULL) CompletedAt,CONVERT(datetime2,'0001-01-01') CreatedAt,m.UpdatedAt
FROM dbo.PaymentAccountMappings m JOIN dbo.FinancialAccounts a ON a.Id=m.FinancialAccountId
WHERE m.ClientTenantId={tenant} AND m.OutletId={outlet} AND m.PaymentMethod={key.PaymentMethod}",
                "Budget" => $@"SELECT a.Code AccountCode,N'' PaymentMethod,CONVERT(datetime2,b.PeriodStart) StartDate,CONVERT(datetime2,b.PeriodEnd) EndDate,
b.BudgetAmount Amount,CONVERT(decimal(18,2),0) LedgerBalance,CONVERT(decimal(18,2),0) Difference,N'' Status,b.Note,N'' Actor,
CONVERT(datetime2,NULL) CompletedAt,b.CreatedAt,b.UpdatedAt
FROM dbo.FinancialBudgets b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId
WHERE b.ClientTenantId={tenant} AND b.OutletId={outlet} AND a.Code={key.AccountCode} AND b.PeriodStart={key.StartDate} AND b.PeriodEnd={key.EndDate}",
                "BankReconciliation" => $@"SELECT a.Code AccountCode,N'' PaymentMethod,CONVERT(datetime2,b.StatementDate) StartDate,CONVERT(datetime2,'0001-01-01') EndDate,
b.StatementBalance Amount,b.LedgerBalance,b.Difference,b.Status,b.Note,b.CompletedBy Actor,b.CompletedAt,b.CreatedAt,b.UpdatedAt
FROM dbo.BankReconciliations b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId
WHERE b.ClientTenantId={tenant} AND a.OutletId={outlet} AND a.Code={key.AccountCode} AND b.StatementDate={key.StartDate}",
                _ => throw new InvalidOperationException("Unsupported financial setting.")
            };
            // Returns null when no row matches. SingleOrDefaultAsync throws if the keys match more
            // than one row.
            return db.Database.SqlQuery<OutletFinanceSettingRow>(sql).SingleOrDefaultAsync(ct);
        }

        /// <summary>
        /// Writes timestamps from a snapshot row back onto the stored setting, matched by the same
        /// natural keys ReadSettingAsync uses. Payment mappings only have UpdatedAt restored.
        /// Reconciliations also get CompletedAt. Unknown kinds throw.
        /// </summary>
        public Task RestoreSettingDatesAsync(int tenant, int outlet, string kind, OutletFinanceSettingRow row, CancellationToken ct)
        {
            FormattableString sql = kind switch
            {
                "PaymentMapping" => $@"UPDATE dbo.PaymentAccountMappings SET UpdatedAt={row.UpdatedAt} WHERE ClientTenantId={tenant} AND OutletId={outlet} AND PaymentMethod={row.PaymentMethod}",
                "Budget" => $@"UPDATE b SET CreatedAt={row.CreatedAt},UpdatedAt={row.UpdatedAt} FROM dbo.FinancialBudgets b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId={tenant} AND b.OutletId={outlet} AND a.Code={row.AccountCode} AND b.PeriodStart={row.StartDate} AND b.PeriodEnd={row.EndDate}",
                "BankReconciliation" => $@"UPDATE b SET CreatedAt={row.CreatedAt},UpdatedAt={row.UpdatedAt},CompletedAt={row.CompletedAt} FROM dbo.BankReconciliations b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId={tenant} AND a.OutletId={outlet} AND a.Code={row.AccountCode} AND b.StatementDate={row.StartDate}",
                _ => throw new InvalidOperationException("Unsupported financial setting.")
            };
            return db.Database.ExecuteSqlInterpolatedAsync(sql, ct);
        }

        /// <summary>
        /// Increments the failure count and stamps the attempt time under the outlet lock. If the
        /// rule no longer exists, the method returns without writing or recording anything.
        /// </summary>
        public Task RecordRecurringFailureAsync(int tenant, int outlet, Guid ruleId, CancellationToken ct)
            => InTransaction(async () =>
            {
                if (operationalGuard != null) await operationalGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
                await LockSettingAsync(tenant, outlet, ct);
                var before = await ReadRecurringRuleAsync(tenant, outlet, ruleId, ct);
                if (before is null) return;
                // The JSON round trip makes a separate copy, so changing "after" leaves "before"
                // as it was for the snapshot.
                var after = JsonSerializer.Deserialize<OutletRecurringRuleRow>(JsonSerializer.Serialize(before))!;
                after.LastAttemptAt = after.UpdatedAt = DateTime.UtcNow;
                after.FailureCount += 1;
                after.LastError = "Scheduled expense could not post. Check the accounts, available balance and accounting period.";
                await WriteRecurringRuleAsync(tenant, outlet, after, ct);
                if (recorder != null)
                    await recorder.RecordAsync("RecurringRule", "Snapshot", ruleId.ToString(), new OutletRecurringSnapshotDto
                    {
                        ClientTenantId = tenant,
                        OutletId = outlet,
                        Before = before,
                        After = after
                    }, ct);
            }, ct);

        /// <summary>
        /// Rejects a non-positive amount, an unset next run date, any frequency outside the four
        /// listed, an end date earlier than the next run, AutoPost on an inactive rule, and a blank
        /// name. Checks run before MirrorRecurringRuleAsync takes the lock.
        /// </summary>
        public Task SaveRecurringExpenseAsync(int tenantId, RecurringExpenseDto r, CancellationToken token = default) => InTransaction(async () =>
        {
            if (r.Amount <= 0 || r.NextRunDate == default || r.Frequency is not ("Weekly" or "Monthly" or "Quarterly" or "Yearly")
                || (r.EndDate is not null && r.EndDate.Value < r.NextRunDate) || (r.AutoPost && !r.IsActive) || string.IsNullOrWhiteSpace(r.Name))
                throw new InvalidOperationException("Invalid recurring rule facts.");
            await MirrorRecurringRuleAsync(tenantId, r, token);
        }, token);

        public Task<OutletRecurringRuleRow?> ReadRecurringRuleAsync(int tenant, int outlet, Guid syncId, CancellationToken ct)
            => db.Database.SqlQuery<OutletRecurringRuleRow>(
                $@"SELECT r.SyncId,r.Name,r.Category,r.Amount,p.Code PaymentAccountCode,e.Code ExpenseAccountCode,r.Frequency,
CONVERT(datetime2,r.NextRunDate) NextRunDate,CONVERT(datetime2,r.EndDate) EndDate,r.PartyName,r.Note,r.AutoPost,r.IsActive,
r.LastPostedAt,r.LastAttemptAt,r.FailureCount,r.LastError,r.CreatedAt,r.UpdatedAt
FROM dbo.RecurringFinancialRules r JOIN dbo.FinancialAccounts p ON p.Id=r.PaymentAccountId JOIN dbo.FinancialAccounts e ON e.Id=r.ExpenseAccountId
WHERE r.ClientTenantId={tenant} AND r.OutletId={outlet} AND r.SyncId={syncId}").SingleOrDefaultAsync(ct);

        /// <summary>
        /// This check is looser than SaveRecurringExpenseAsync's. An end date before the next run
        /// is refused only when the rule is both AutoPost and active. That lets
        /// PostRecurringOccurrenceAsync store a finished rule once it has turned AutoPost off.
        /// </summary>
        public async Task WriteRecurringRuleAsync(int tenant, int outlet, OutletRecurringRuleRow r, CancellationToken ct)
        {
            if (r.SyncId == Guid.Empty || r.Amount <= 0 || r.NextRunDate == default
                || r.Frequency is not ("Weekly" or "Monthly" or "Quarterly" or "Yearly")
                || (r.EndDate is not null && r.EndDate.Value < r.NextRunDate && r.AutoPost && r.IsActive) || string.IsNullOrWhiteSpace(r.Name))
                throw new InvalidOperationException("Invalid recurring rule facts.");
            // Codes are mapped back to ids within this tenant and outlet, and the account type
            // must be Asset for payment and Expense for expense. SingleAsync throws if no such
            // account exists.
            int payment = await db.FinancialAccounts.Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.Code == r.PaymentAccountCode && x.AccountType == "Asset").Select(x => x.Id).SingleAsync(ct);
            int expense = await db.FinancialAccounts.Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.Code == r.ExpenseAccountCode && x.AccountType == "Expense").Select(x => x.Id).SingleAsync(ct);
            // HOLDLOCK serialises the match-then-insert so two writers cannot both insert the same
            // sync id. On update, CreatedAt is left unchanged. It is only written on insert.
            await db.Database.ExecuteSqlInterpolatedAsync($@"MERGE dbo.RecurringFinancialRules WITH(HOLDLOCK) t USING(SELECT {r.SyncId} SyncId) s ON t.SyncId=s.SyncId AND t.ClientTenantId={tenant} AND t.OutletId={outlet}
WHEN MATCHED THEN UPDATE SET Name={r.Name},Category={r.Category},Amount={r.Amount},PaymentAccountId={payment},ExpenseAccountId={expense},Frequency={r.Frequency},NextRunDate={r.NextRunDate},EndDate={r.EndDate},PartyName={r.PartyName},Note={r.Note},AutoPost={r.AutoPost},IsActive={r.IsActive},LastPostedAt={r.LastPostedAt},LastAttemptAt={r.LastAttemptAt},FailureCount={r.FailureCount},LastError={r.LastError},UpdatedAt={r.UpdatedAt}
WHEN NOT MATCHED THEN INSERT(SyncId,ClientTenantId,OutletId,Name,Category,Amount,PaymentAccountId,ExpenseAccountId,Frequency,NextRunDate,EndDate,PartyName,Note,AutoPost,IsActive,LastPostedAt,LastAttemptAt,FailureCount,LastError,CreatedAt,UpdatedAt)
VALUES({r.SyncId},{tenant},{outlet},{r.Name},{r.Category},{r.Amount},{payment},{expense},{r.Frequency},{r.NextRunDate},{r.EndDate},{r.PartyName},{r.Note},{r.AutoPost},{r.IsActive},{r.LastPostedAt},{r.LastAttemptAt},{r.FailureCount},{r.LastError},{r.CreatedAt},{r.UpdatedAt});", ct);
        }

        /// <summary>
        /// Posts the rule's due occurrence, then advances the rule, all in one transaction under
        /// the outlet lock. A missing rule throws.
        /// </summary>
        public Task PostRecurringOccurrenceAsync(int tenant, int outlet, Guid ruleId, DateTime today, CancellationToken ct) => InTransaction(async () =>
        {
            if (operationalGuard != null) await operationalGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
            await LockSettingAsync(tenant, outlet, ct);
            var before = await ReadRecurringRuleAsync(tenant, outlet, ruleId, ct) ?? throw new InvalidOperationException("Recurring rule was not found.");
            // These cases return without posting or changing the rule: inactive, AutoPost off, not
            // yet due by today's date, or next run already past the end date.
            if (!before.IsActive || !before.AutoPost || before.NextRunDate.Date > today.Date || before.EndDate?.Date < before.NextRunDate.Date) return;
            // Stops posting when the rule's category would now map to a different expense account
            // than the one stored on the rule.
            if (before.ExpenseAccountCode != ExpectedCounterCode("MoneyOut", before.Category)) throw new InvalidOperationException("Recurring category no longer matches its configured expense account.");
            int paymentId = await db.FinancialAccounts.Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.Code == before.PaymentAccountCode).Select(x => x.Id).SingleAsync(ct);
            // The first 16 bytes of a SHA-256 hash over tenant, outlet, rule id and run date
            // become the operation id. A retry of the same occurrence yields the same Guid, while
            // the next occurrence's new date yields a different one.
            var opId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"GaldaNo.Recurring:{tenant}:{outlet}:{ruleId:D}:{before.NextRunDate:yyyy-MM-dd}"))[..16]);
            await PostStructuredOperationAsync(tenant, new FinancialOperationCreateDto
            {
                ClientTenantId = tenant,
                OutletId = outlet,
                OperationId = opId,
                OperationType = "MoneyOut",
                Category = before.Category,
                GrossAmount = before.Amount,
                PaymentAccountId = paymentId,
                OccurredAt = before.NextRunDate.Date,
                PartyName = before.PartyName,
                ReferenceNumber = $"Recurring {ruleId:D}",
                Note = before.Name + " | " + before.Note,
                TaxTreatment = "None"
            }, "Recurring scheduler", ct);
            var after = JsonSerializer.Deserialize<OutletRecurringRuleRow>(JsonSerializer.Serialize(before))!;
            // Any frequency other than Weekly, Monthly or Quarterly falls through to yearly.
            // AddMonths clamps to month end, so a 31 January rule moves to the last day of
            // February. Because each step starts from the stored date, later months then stay on
            // that clamped day.
            after.NextRunDate = before.Frequency switch
            {
                "Weekly" => before.NextRunDate.AddDays(7),
                "Monthly" => before.NextRunDate.AddMonths(1),
                "Quarterly" => before.NextRunDate.AddMonths(3),
                _ => before.NextRunDate.AddYears(1)
            };
            // A successful post clears the error and resets FailureCount to 0, undoing what
            // RecordRecurringFailureAsync accumulated.
            after.LastPostedAt = after.LastAttemptAt = after.UpdatedAt = DateTime.UtcNow;
            after.LastError = "";
            after.FailureCount = 0;
            // Once the next run falls after the end date, AutoPost is switched off. The rule then
            // stops posting and still passes WriteRecurringRuleAsync's end-date check.
            if (after.EndDate?.Date < after.NextRunDate.Date) after.AutoPost = false;
            await WriteRecurringRuleAsync(tenant, outlet, after, ct);
            if (recorder != null)
                await recorder.RecordAsync("RecurringRule", "Snapshot", ruleId.ToString(), new OutletRecurringSnapshotDto
                {
                    ClientTenantId = tenant,
                    OutletId = outlet,
                    Before = before,
                    After = after
                }, ct);
        }, ct);

        /// <summary>
        /// Sums journal lines per account. For Asset and Expense, the balance is debit minus
        /// credit. For every other type, it is credit minus debit. For example, 500 debit and 200
        /// credit give 300 on an asset account and -300 on any other type. A null outletId covers
        /// all outlets. Accounts with no lines are absent from the dictionary.
        /// </summary>
        public async Task<Dictionary<int, decimal>> GetBalancesAsync(CancellationToken token, int tenantId, int? outletId)
        {
            return await db.FinancialJournalLines.AsNoTracking()
                .Where(l => l.FinancialAccount.ClientTenantId == tenantId && (!outletId.HasValue || l.FinancialAccount.OutletId == outletId))
                .GroupBy(l => new { l.FinancialAccountId, l.FinancialAccount.AccountType })
                .Select(g => new { g.Key.FinancialAccountId, Balance = g.Key.AccountType == "Asset" || g.Key.AccountType == "Expense" ? g.Sum(x => x.DebitAmount - x.CreditAmount) : g.Sum(x => x.CreditAmount - x.DebitAmount) })
                .ToDictionaryAsync(x => x.FinancialAccountId, x => x.Balance, token);
        }

        /// <summary>
        /// An existing rule (Id &gt; 0) has its sync id looked up by id, tenant and outlet, and
        /// SingleAsync throws if it is not found. A new rule must supply its own non-empty SyncId.
        /// </summary>
        private async Task MirrorRecurringRuleAsync(int tenantId, RecurringExpenseDto r, CancellationToken token)
        {
            if (operationalGuard != null)
                await operationalGuard.EnsureCloudWriteAllowedAsync(r.OutletId, token);
            await LockSettingAsync(tenantId, r.OutletId, token);
            var syncId = r.Id > 0
                ? await db.Database.SqlQuery<Guid>($"SELECT SyncId AS Value FROM dbo.RecurringFinancialRules WHERE Id={r.Id} AND ClientTenantId={tenantId} AND OutletId={r.OutletId}").SingleAsync(token)
                : r.SyncId;
            if (syncId == Guid.Empty)
                throw new InvalidOperationException("Recurring rule identity is required.");
            var before = await ReadRecurringRuleAsync(tenantId, r.OutletId, syncId, token);
            // Both accounts must be active, belong to this outlet and have the right type. They
            // are stored by code so the rule row does not depend on local ids.
            var paymentCode = await db.FinancialAccounts
                .Where(x => x.ClientTenantId == tenantId && x.OutletId == r.OutletId && x.Id == r.PaymentAccountId && x.IsActive && x.AccountType == "Asset")
                .Select(x => x.Code)
                .SingleAsync(token);
            var expenseCode = await db.FinancialAccounts
                .Where(x => x.ClientTenantId == tenantId && x.OutletId == r.OutletId && x.Id == r.ExpenseAccountId && x.IsActive && x.AccountType == "Expense")
                .Select(x => x.Code)
                .SingleAsync(token);
            // The expense account must equal the one ExpectedCounterCode returns for the category.
            // PostRecurringOccurrenceAsync repeats this check at run time.
            if (expenseCode != ExpectedCounterCode("MoneyOut", r.Category))
                throw new InvalidOperationException("The recurring category and expense account must agree.");
            var now = DateTime.UtcNow;
            // Run-state fields and CreatedAt are carried over from the existing row, so editing a
            // rule does not reset its failure count or history. A new rule gets the current time
            // and zero failures.
            var after = new OutletRecurringRuleRow
            {
                SyncId = syncId,
                Name = r.Name,
                Category = r.Category,
                Amount = r.Amount,
                PaymentAccountCode = paymentCode,
                ExpenseAccountCode = expenseCode,
                Frequency = r.Frequency,
                NextRunDate = r.NextRunDate.Date,
                EndDate = r.EndDate?.Date,
                PartyName = r.PartyName,
                Note = r.Note,
                AutoPost = r.AutoPost,
                IsActive = r.IsActive,
                CreatedAt = before?.CreatedAt ?? now,
                UpdatedAt = now,
                LastPostedAt = before?.LastPostedAt,
                LastAttemptAt = before?.LastAttemptAt,
                FailureCount = before?.FailureCount ?? 0,
                LastError = before?.LastError ?? ""
            };
            await WriteRecurringRuleAsync(tenantId, r.OutletId, after, token);
            if (recorder != null)
                await recorder.RecordAsync("RecurringRule", "Snapshot", syncId.ToString(), new OutletRecurringSnapshotDto { ClientTenantId = tenantId, OutletId = r.OutletId, Before = before, After = after }, token);
        }

        /// <summary>
        /// String members default to empty rather than null, so code reading these rows needs no
        /// null checks on them.
        /// </summary>
        private sealed class CashAccountRow
        {
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Flat row shape for a financial operation. Strings default to empty for the same reason
        /// as above.
        /// </summary>
        private sealed class CashCountOperationRow
        {
            public long Id { get; set; }
            public int OutletId { get; set; }
            public Guid OperationId { get; set; }
            public int PaymentAccountId { get; set; }
            public decimal GrossAmount { get; set; }
            public string OperationType { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string PartyName { get; set; } = string.Empty;
            public string ReferenceNumber { get; set; } = string.Empty;
            public string Note { get; set; } = string.Empty;
            public string Status { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row shape for aggregated per-account debit and credit figures, with the account and
        /// outlet names alongside.
        /// </summary>
        private sealed class FinancialLedgerAggregateRow
        {
            public int AccountId { get; set; }
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
            public decimal ClosingDebit { get; set; }
            public decimal ClosingCredit { get; set; }
            public string AccountCode { get; set; } = "";
            public string AccountName { get; set; } = "";
            public string AccountType { get; set; } = "";
            public string OutletName { get; set; } = "";
        }

        private sealed partial class GovernanceMetrics
        {
            /// <summary>
            /// Counts of missing cash and digital payment mappings, held on this part of the
            /// GovernanceMetrics class.
            /// </summary>
            public int MissingCashMappings { get; set; }
            public int MissingDigitalMappings { get; set; }
        }
    }
}
