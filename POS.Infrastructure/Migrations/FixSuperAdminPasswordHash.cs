/*
 * Overwrites the password hash of the 'superadmin' row of type SuperAdmin with a SHA-256 digest
 * computed in SQL, and sets UpdatedAt to the current UTC time.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260430113000_FixSuperAdminPasswordHash")]
public class FixSuperAdminPasswordHash : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
UPDATE dbo.AuthUsers
SET PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), N'SUPERADMIN_PASSWORD_PLACEHOLDER')),
    UpdatedAt = SYSUTCDATETIME()
WHERE UserName = 'superadmin'
  AND UserType = 'SuperAdmin';
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down hashes a varchar literal instead of an nvarchar one, so different bytes are hashed
        // and the stored hash differs from the one Up writes.
        migrationBuilder.Sql("""
UPDATE dbo.AuthUsers
SET PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), 'SUPERADMIN_PASSWORD_PLACEHOLDER')),
    UpdatedAt = SYSUTCDATETIME()
WHERE UserName = 'superadmin'
  AND UserType = 'SuperAdmin';
""");
    }
}
