/*
 * Describes one outlet table by name, optional bootstrap SQL, ownership and upload coverage, with
 * two derived flags.
 */
namespace POS.Infrastructure;

public sealed record OutletTableContract(string Name, string? BootstrapSql, OutletTableOwnership Ownership, OutletUploadCoverage UploadCoverage)
{
    public bool IsBootstrapped => BootstrapSql is not null;
    public bool RefreshPrimary => Ownership is OutletTableOwnership.Outlet or OutletTableOwnership.Mixed;
}
