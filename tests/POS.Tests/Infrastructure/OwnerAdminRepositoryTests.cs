/*
 * Tests OwnerAdminRepository in two ways: the currency setting through an in-memory SQLite
 * database, and SQL Server commands captured from SqlClient's diagnostic events without
 * connecting. SentAsync is the capture path. A NeverOpen interceptor suppresses every open, and a
 * listener found through DiagnosticListener.AllListeners records each command about to run on this
 * context's connection. The repository call must then fail with InvalidOperationException. The
 * captured command text and parameter names are checked against BaseSchemaMigrationTests' parsing
 * of the migrations, so they must agree with the tables and procedures the migrations create.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Tests.Admin;

namespace POS.Tests.Infrastructure;

/// <summary>
/// The owner admin repository's settings on SQLite, and the SQL Server commands it builds, read from
/// SqlClient's own diagnostics on a connection that is never opened.
/// </summary>
public class OwnerAdminRepositoryTests
{
    /// <summary>
    /// Tenant 7, user 3; the same user is given to both the context and the repository.
    /// </summary>
    private readonly TestUser _user = new() { UserId = 3, ClientTenantId = 7, DisplayName = "Owner" };

    [Fact]
    public async Task The_currency_is_read_and_saved_in_the_seeded_setting()
    {
        // Opened before EnsureCreated so that the in-memory database exists for the whole test.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(connection).Options, _user);
        db.Database.EnsureCreated();
        // Single needs exactly one setting row, the one seeded by the model.
        db.AppSettings.Single().Value = "USD";
        db.SaveChanges();
        var repository = new OwnerAdminRepository(db, _user);

        Assert.Equal("USD", await repository.GetCurrencyCodeAsync());
        // Input is trimmed and upper-cased: " eur " is saved and returned as EUR.
        Assert.Equal("EUR", await repository.SaveCurrencyCodeAsync(" eur "));

        // AsNoTracking reads the row back from the database instead of returning the tracked
        // entity.
        var stored = db.AppSettings.AsNoTracking().Single();
        Assert.Equal(("CurrencyCode", "EUR"), (stored.Key, stored.Value));
    }

    [Fact]
    public async Task Pending_approval_otps_are_filtered_on_columns_the_table_has()
    {
        // Single: the call must send exactly one command.
        var command = (await SentAsync(repository => repository.GetPendingApprovalOtpsAsync())).Single();
        // Only the text from the first WHERE onward is examined.
        var where = command.CommandText[command.CommandText.IndexOf("WHERE", StringComparison.Ordinal)..];
        // Each identifier followed by IS NULL, = or >, skipping @parameters and parts of longer
        // words; "r.ConsumedAt IS NULL AND r.ExpiresAt > @Now" gives ConsumedAt and ExpiresAt.
        var filtered = Regex.Matches(where, @"(?<![@\w])([A-Za-z]\w*)\s*(?:IS NULL|=|>)").Select(match => match.Groups[1].Value).ToList();

        Assert.Contains("ConsumedAt", filtered);
        // Each filtered name must be a column the migrations give ApprovalOtpRequests.
        Assert.Empty(filtered.Except(BaseSchemaMigrationTests.TableColumns("ApprovalOtpRequests")));
    }

    [Fact]
    public async Task A_print_route_is_saved_with_every_value_the_procedure_declares()
    {
        var request = new PrintRouteUpsertDto
        {
            RouteName = "Bar KOT", PrintType = "Kot", ServiceMode = "DineIn", StationName = "Bar", CounterName = "Counter 2",
            CategoryIdsCsv = "4,9", DeviceAlias = "bar-printer", PrintTemplate = "Compact", PrintDensity = 4, FontScale = 110,
            LineWidthChars = 42, SafeWidthMm = 72, IsDefault = true
        };

        var command = (await SentAsync(repository => repository.SavePrintRouteAsync(request))).Single();
        // Each parameter name mapped to the value SqlClient was given.
        var sent = command.Parameters.Cast<SqlParameter>().ToDictionary(parameter => parameter.ParameterName, parameter => parameter.Value);

        // Compared sorted, so the names must match the procedure's declared set but not its order.
        Assert.Equal(BaseSchemaMigrationTests.ProcedureParameters("dbo.usp_OwnerAdmin_UpsertPrintRoute").Order(), sent.Keys.Order());
        // The print settings must reach the procedure unchanged, for example a density of 4 and a
        // font scale of 110.
        Assert.Equal(["DineIn", "Bar", "Counter 2", "4,9", "bar-printer", "Compact", 4, 110, 42, 72, true],
            new[] { "@ServiceMode", "@StationName", "@CounterName", "@CategoryIdsCsv", "@DeviceAlias", "@PrintTemplate", "@PrintDensity",
                "@FontScale", "@LineWidthChars", "@SafeWidthMm", "@IsDefault" }.Select(name => sent[name]));
    }

    [Fact]
    public async Task An_amendment_without_evidence_sends_a_binary_null()
    {
        var request = new GstAmendmentUpsertDto
        {
            RuleName = "GST 18", GstType = "GST", GstPercent = 18, EffectiveFrom = new DateTime(2026, 4, 1), NotificationDate = new DateTime(2026, 3, 20),
            NotificationNumber = "12/2026", SourceUrl = "notification", ChangeSummary = "Rate change"
        };

        var command = (await SentAsync(repository => repository.SaveGstAmendmentAsync(request))).Single();
        // Looked up by name; SqlParameterCollection's indexer throws when no @Evidence was sent.
        var evidence = command.Parameters["@Evidence"];

        // The value must implement INullable and report IsNull, as SqlBinary.Null does; a DBNull
        // would fail the cast.
        Assert.Equal(SqlDbType.VarBinary, evidence.SqlDbType);
        Assert.True(((INullable)evidence.Value).IsNull);
    }

    [Fact]
    public async Task The_migrations_create_the_print_route_delete_and_the_account_balance_procedures_their_callers_run()
    {
        var delete = (await SentAsync(repository => repository.DeletePrintRouteAsync(5))).Single();

        // The stored procedure is sent by name as the command text.
        Assert.Equal("dbo.usp_OwnerAdmin_DeletePrintRoute", delete.CommandText);
        Assert.Equal(delete.Parameters.Cast<SqlParameter>().Select(parameter => parameter.ParameterName).Order(),
            BaseSchemaMigrationTests.ProcedureParameters("dbo.usp_OwnerAdmin_DeletePrintRoute").Order());
        // FinancialAccountRepository.GetAccountBalancesAsync passes its values by position.
        Assert.Equal(["@ClientTenantId", "@OutletId"], BaseSchemaMigrationTests.ProcedureParameters("dbo.usp_Finance_TrialBalanceByAccount"));
    }

    /// <summary>
    /// Runs a repository call on a SQL Server context whose connection is never opened, and returns
    /// the commands SqlClient was asked to execute in it (each then fails on the closed connection).
    /// </summary>
    private async Task<List<SqlCommand>> SentAsync(Func<OwnerAdminRepository, Task> call)
    {
        // The interceptor turns every open into a no-op, so the connection stays closed and
        // SqlClient fails at execution instead of reaching for a server.
        using var db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlServer("Server=unused.invalid;Database=none").AddInterceptors(new NeverOpen()).Options, _user);
        // Only commands on this context's connection are kept, so commands from other tests
        // running at the same time are ignored.
        var connection = db.Database.GetDbConnection();
        // A concurrent queue, because diagnostic callbacks may run on other threads.
        var sent = new ConcurrentQueue<SqlCommand>();
        var subscriptions = new List<IDisposable>();
        // AllListeners reports every listener that already exists and each one created later, so
        // SqlClient's listener is caught whenever it appears.
        subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            // Added under the lock because this callback may run while the finally block is
            // disposing the list.
            if (listener.Name == "SqlClientDiagnosticListener")
                lock (subscriptions) subscriptions.Add(listener.Subscribe(new Observer<KeyValuePair<string, object?>>(entry =>
                {
                    // Records the command from the event raised just before SqlClient executes it.
                    if (entry.Value is SqlClientCommandBefore before && before.Command.Connection == connection) sent.Enqueue(before.Command);
                })));
        })));
        // The call must fail with InvalidOperationException; the subscriptions are released either
        // way, so no later command is recorded.
        try { await Assert.ThrowsAsync<InvalidOperationException>(() => call(new OwnerAdminRepository(db, _user))); }
        finally { lock (subscriptions) subscriptions.ForEach(subscription => subscription.Dispose()); }
        // The commands in the order SqlClient was asked to run them.
        return sent.ToList();
    }

    /// <summary>
    /// Suppresses both the sync and the async open, so EF Core never opens the connection whichever
    /// path the repository takes.
    /// </summary>
    private sealed class NeverOpen : DbConnectionInterceptor
    {
        public override InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result) =>
            InterceptionResult.Suppress();

        public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData,
            InterceptionResult result, CancellationToken cancellationToken = default) => ValueTask.FromResult(InterceptionResult.Suppress());
    }

    /// <summary>
    /// Forwards each value to the given action and ignores errors and completion.
    /// </summary>
    private sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
