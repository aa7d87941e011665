/*
 * Carries staff users, roles and permissions between the shared POS layers as plain property bags
 * with no behaviour. StaffUserDto is the read shape and StaffUserUpsertDto the write shape.
 * RoleUpsertDto refers to permissions only by the Code strings that PermissionDto also carries.
 */
namespace POS.Shared.Dtos
{
    public class StaffUserDto
    {
        public int Id { get; set; }

        public string FullName { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        public string PhoneNumber { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public int RoleId { get; set; }

        public string RoleName { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        /// <summary>
        /// The read shape exposes only these two flags; the PIN and password strings appear solely
        /// on StaffUserUpsertDto.
        /// </summary>
        public bool HasPin { get; set; }

        public bool HasPassword { get; set; }

        /// <summary>
        /// OutletIds and the single OutletNames string are separate fields, and nothing here keeps
        /// them in step.
        /// </summary>
        public List<int> OutletIds { get; set; } = new();

        public string OutletNames { get; set; } = string.Empty;
    }

    public class StaffUserUpsertDto
    {
        public int Id { get; set; }

        /// <summary>
        /// Nullable, unlike the other ids in this file, so a request can leave the tenant out.
        /// </summary>
        public int? ClientTenantId { get; set; }

        public string FullName { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        public string PhoneNumber { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public string? Password { get; set; }

        public string? ConfirmPassword { get; set; }

        public string? Pin { get; set; }

        public int RoleId { get; set; }

        /// <summary>
        /// A freshly constructed upsert starts active and with an empty, non-null OutletIds list.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public List<int> OutletIds { get; set; } = new();
    }

    public class RoleUpsertDto
    {
        public int Id { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;

        public List<string> PermissionCodes { get; set; } = new();
    }

    public class PermissionDto
    {
        public int Id { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string GroupName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public int DisplayOrder { get; set; }

        public bool IsActive { get; set; }
    }
}
