/*
 * Checks the migrations against the EF Core model and against one another by generating each
 * migration's SQL Server script in memory and reading it with regular expressions, without opening
 * a connection. MigrationSql walks the context's migration ids in EF Core's order and turns each
 * migration's Up operations into command text. TableColumns and ProcedureParameters parse that
 * text for a table's columns and a procedure's parameter names. They are internal so that other
 * test classes can compare what their repositories send with what the schema declares. NewContext
 * gives each helper a fresh SQL Server context, which the helper disposes before it returns.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Tests.Infrastructure;

/// <summary>
/// Reads the migrations EF Core finds for the context; no connection is opened.
/// </summary>
public class BaseSchemaMigrationTests
{
    [Fact]
    public void EveryMigrationRunsAfterTheBaseSchema()
    {
        // The SQL Server provider is needed only so that EF Core resolves the migrations and the
        // provider's services; nothing here opens the connection.
        using var context = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlServer("Server=unused.invalid;Database=none").Options);
        // Every concrete Migration subclass in the context's assembly, with its id, sorted
        // ordinally; a subclass without a MigrationAttribute makes this line throw and fails the
        // test.
        var declared = typeof(PosDbContext).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(Migration)) && !type.IsAbstract)
            .Select(type => type.GetCustomAttribute<MigrationAttribute>()!.Id)
            .Order(StringComparer.Ordinal);

        // GetMigrations lists only the migrations EF Core ties to this context, in the order it
        // would apply them.
        var applied = context.Database.GetMigrations().ToList();

        // A migration without the context's DbContext attribute is skipped by EF Core, and a fresh
        // database never gets its tables or procedures.
        Assert.Equal(declared, applied);
        // Pins the first two ids: the base schema first, then the owner admin permissions; any
        // migration sorting before either of them makes this fail.
        Assert.Equal(["20260430080000_CreateBaseSchema", "20260430090000_AddOwnerAdminPermissions"], applied.Take(2));
    }

    [Fact]
    public void EveryMappedTableIsCreatedByAMigration()
    {
        using var context = NewContext();
        // Group 1 is the optional schema and group 2 the table, with an unqualified name counted
        // under dbo; for example "CREATE TABLE [sales].[Orders]" gives sales.Orders and "CREATE
        // TABLE Outlets" gives dbo.Outlets.
        var created = MigrationSql(context)
            .SelectMany(sql => Regex.Matches(sql, @"CREATE\s+TABLE\s+(?:\[?(\w+)\]?\.)?\[?(\w+)\]?", RegexOptions.IgnoreCase))
            .Select(match => (match.Groups[1].Success ? match.Groups[1].Value : "dbo") + "." + match.Groups[2].Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Entity types mapped to no table are skipped; the rest are named the same way, with dbo
        // as the default schema, and looked up ignoring letter case.
        var missing = context.Model.GetEntityTypes()
            .Where(entity => entity.GetTableName() is not null)
            .Select(entity => (entity.GetSchema() ?? "dbo") + "." + entity.GetTableName())
            .Where(table => !created.Contains(table))
            .ToList();

        Assert.Empty(missing);
    }

    [Fact]
    public void BaseSchemaInsertsTheModelsSeedRows()
    {
        using var context = NewContext();
        // Seed inserts are looked for only in the first migration's script, the base schema.
        var baseSql = MigrationSql(context).First();

        // Seed data is kept only in the design-time model.
        var model = context.GetService<IDesignTimeModel>().Model;
        foreach (var entity in model.GetEntityTypes().Where(entity => entity.GetSeedData().Any()))
        {
            // Group 1 is the column list and group 2 is everything after VALUES up to the first
            // semicolon, matched lazily across lines.
            var insert = Regex.Match(baseSql, $@"INSERT INTO dbo\.{entity.GetTableName()}\(([^)]*)\)\s*VALUES(.*?);", RegexOptions.Singleline);
            Assert.True(insert.Success, $"{entity.GetTableName()} seed rows are not inserted.");
            // Column names still carry their brackets here; they are stripped before the seed
            // lookup below.
            var columns = insert.Groups[1].Value.Split(',');
            // Each innermost parenthesised group is one row, split at its commas, so a value's
            // position lines up with its column's index in columns.
            var rows = Regex.Matches(insert.Groups[2].Value, @"\(([^()]*)\)")
                .Select(row => row.Groups[1].Value.Split(','))
                .ToList();

            // Every inserted column of a seed row carries the value the model seeds.
            foreach (var seed in entity.GetSeedData())
                Assert.Contains(rows, row => columns.Select((column, index) => SqlLiteral(seed[column.Trim('[', ']')]) == row[index].Trim()).All(same => same));
        }
    }

    [Fact]
    public void EveryColumnTheJournalPageReadsExistsOnFinancialJournals()
    {
        // The columns of dbo.FinancialJournals j that FinancialAccountRepository.GetJournalPageAsync
        // selects and filters on.
        string[] read = ["Id", "ClientTenantId", "OutletId", "ReferenceNumber", "OccurredAt", "RecordedAt", "SourceModule", "SourceType",
            "SourceId", "ShiftId", "PaymentMethod", "PartyName", "Description", "TotalAmount", "Status", "CreatedBy"];

        // Except leaves the read columns that no migration creates, whether by CREATE TABLE or by
        // a later ALTER TABLE ... ADD.
        Assert.Empty(read.Except(TableColumns("FinancialJournals")));
    }

    [Fact]
    public async Task A_journal_page_row_reads_from_the_columns_the_page_selects()
    {
        // The page's select list, as FinancialAccountRepository.GetJournalPageAsync names it.
        await using var context = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite("Data Source=:memory:").Options);
        // SQLite runs this select in memory with no tables created; each alias must match a
        // FinancialJournalDto property for EF Core to map it, and SingleAsync needs exactly one
        // row.
        var row = await context.Database.SqlQueryRaw<FinancialJournalDto>("SELECT 7 Id,2 OutletId,'Main' OutletName,'INV-7' ReferenceNumber,"
            + "'2026-12-01' OccurredAt,NULL RecordedAt,'' SourceModule,'Invoice' SourceType,'7' SourceId,NULL ShiftId,NULL PaymentMethod,"
            + "'' PartyName,'Sale' Description,250.0 TotalAmount,'' Status,NULL CreatedBy").SingleAsync();

        // An integer, a string and a decimal read back through the mapping; 250.0 arrives as 250m.
        Assert.Equal((7L, "INV-7", 250m), (row.Id, row.ReferenceNumber, row.TotalAmount));
    }

    /// <summary>
    /// The columns that the migrations' CREATE TABLE and ALTER TABLE ... ADD statements give a dbo table.
    /// </summary>
    internal static HashSet<string> TableColumns(string table)
    {
        using var context = NewContext();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sql in MigrationSql(context))
        {
            // Each CREATE TABLE for the table, with or without dbo and brackets, up to its opening
            // parenthesis; the table name is placed into the pattern unescaped.
            foreach (Match create in Regex.Matches(sql, $@"CREATE\s+TABLE\s+(?:\[?dbo\]?\.)?\[?{table}\]?\s*\(", RegexOptions.IgnoreCase))
            {
                // The definitions are split at the commas outside parentheses; each starts with its name.
                var (depth, start) = (0, create.Index + create.Length);
                // Starts just after the opening parenthesis; depth counts nested parentheses, and
                // the loop ends once the table's closing parenthesis drives depth to -1.
                for (var i = start; depth >= 0; i++)
                {
                    if (sql[i] == '(') depth++;
                    else if (sql[i] == ')') depth--;
                    // Only a comma at depth zero or the final closing parenthesis ends a
                    // definition; in "(Id int, Price decimal(18,2), CONSTRAINT PK PRIMARY KEY
                    // (Id))" the comma inside decimal(18,2) is passed over.
                    if ((sql[i] != ',' || depth != 0) && depth >= 0) continue;
                    var name = Regex.Match(sql[start..i], @"^\s*\[?(\w+)").Groups[1].Value;
                    // Constraints and indexes begin with a keyword instead of a column name, so
                    // those words are dropped; in the example above Id and Price are kept and
                    // CONSTRAINT is not.
                    if (!Regex.IsMatch(name, "^(CONSTRAINT|PRIMARY|UNIQUE|INDEX|FOREIGN|CHECK)$", RegexOptions.IgnoreCase)) columns.Add(name);
                    start = i + 1;
                }
            }
            // Only the first name after ADD is read, and it is not counted when it is CONSTRAINT.
            foreach (Match add in Regex.Matches(sql, $@"ALTER\s+TABLE\s+(?:\[?dbo\]?\.)?\[?{table}\]?\s+ADD\s+\[?(\w+)", RegexOptions.IgnoreCase))
                if (!add.Groups[1].Value.Equals("CONSTRAINT", StringComparison.OrdinalIgnoreCase)) columns.Add(add.Groups[1].Value);
        }
        return columns;
    }

    /// <summary>
    /// The parameters, in declared order, of a procedure's last definition in the migrations.
    /// </summary>
    internal static List<string> ProcedureParameters(string procedure)
    {
        using var context = NewContext();
        // Matches CREATE PROC, CREATE PROCEDURE and CREATE OR ALTER with this name, capturing up
        // to the first standalone AS; the last match is the latest definition, because scripts
        // come in applied order.
        var definition = MigrationSql(context)
            .SelectMany(sql => Regex.Matches(sql, $@"CREATE\s+(?:OR\s+ALTER\s+)?PROC(?:EDURE)?\s+{Regex.Escape(procedure)}\b(.*?)\bAS\b", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            .LastOrDefault();
        // Fails the calling test with the procedure's name when no migration defines it; past this
        // point definition is not null.
        Assert.True(definition is not null, $"No migration creates {procedure}.");
        // Each @name in the header counts, in order; "(@ClientTenantId int, @OutletId int = NULL)
        // AS" gives @ClientTenantId, @OutletId.
        return Regex.Matches(definition.Groups[1].Value, @"@\w+").Select(match => match.Value).ToList();
    }

    /// <summary>
    /// Renders a seed value as the generated INSERT writes it: strings as N'...', bools as 1 or 0,
    /// a DateTime as its date alone in 'yyyyMMdd', and anything else in invariant culture, so 2.5m
    /// gives 2.5.
    /// </summary>
    private static string SqlLiteral(object? value) => value switch
    {
        null => "NULL",
        string text => $"N'{text}'",
        bool flag => flag ? "1" : "0",
        DateTime date => $"'{date:yyyyMMdd}'",
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!
    };

    /// <summary>
    /// Used only to generate scripts; each caller disposes the context it gets.
    /// </summary>
    internal static PosDbContext NewContext() => new(new DbContextOptionsBuilder<PosDbContext>()
        .UseSqlServer("Server=unused.invalid;Database=none").Options);

    /// <summary>
    /// The SQL of every migration's Up, in the order EF Core applies them.
    /// </summary>
    internal static IEnumerable<string> MigrationSql(PosDbContext context)
    {
        var migrations = context.GetService<IMigrationsAssembly>();
        var generator = context.GetService<IMigrationsSqlGenerator>();
        foreach (var id in context.Database.GetMigrations())
        {
            // Creates the migration instance for the id with the SQL Server provider's name,
            // matching the context's provider.
            var migration = migrations.CreateMigration(migrations.Migrations[id], "Microsoft.EntityFrameworkCore.SqlServer");
            // All Up commands of one migration are joined into one script, so a pattern can span
            // commands within a migration but never two migrations; the context must stay
            // undisposed until enumeration ends.
            yield return string.Join("\n", generator.Generate(migration.UpOperations).Select(command => command.CommandText));
        }
    }
}
