/*
 * Reads database settings from IConfiguration. The environment is Test only when
 * RuntimeEnvironment matches Test, and a missing DefaultConnection throws on read.
 */
using Microsoft.Extensions.Configuration;

namespace POS.Infrastructure.Data;

public sealed class ConfigurationPosDatabaseEnvironment(
    IConfiguration configuration) : IPosDatabaseEnvironment
{
    /// <summary>
    /// Any other value, including a missing key, gives Production; for example, "test" gives Test.
    /// </summary>
    public string Name =>
        string.Equals(
            configuration["RuntimeEnvironment"],
            "Test",
            StringComparison.OrdinalIgnoreCase)
            ? "Test"
            : "Production";

    public bool IsTest => Name == "Test";

    public string ConnectionString =>
        configuration.GetConnectionString("DefaultConnection")
        ?? throw new InvalidOperationException(
            "ConnectionStrings:DefaultConnection must be configured.");
}
