namespace POS.Infrastructure.Data;

/// <summary>
/// The database the running host works against: its environment name (Test or Production),
/// whether that is the test environment, and its connection string.
/// </summary>
public interface IPosDatabaseEnvironment
{
    string Name { get; }

    bool IsTest { get; }

    string ConnectionString { get; }
}
