namespace POS.Api.Middleware;

/// <summary>
/// Settings of the Test database workspace, bound from the "TestDatabase" configuration section.
/// While the host runs against the Test database and Enabled is false, every request is answered
/// with 503 "Test workspace is paused".
/// </summary>
public sealed class TestDatabaseOptions
{
    public const string SectionName = "TestDatabase";

    public bool Enabled { get; set; }
}
