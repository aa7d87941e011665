/*
 * Positional record holding one staff member's id, name, role code and name, and active flag.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public sealed record ShiftStaffOpenTarget(
    int Id,
    string FullName,
    string RoleCode,
    string RoleName,
    bool IsActive);
