/*
 * Saves owner-admin discount coupons and menu assignments, keeping coupons scoped to the caller's
 * client. Coupon saves go through TenantDiscountCoupons for both the duplicate-code check and the
 * lookup, so a super admin sees only coupons with no client and other users see only their own
 * client's coupons. Menu assignments are written by a stored procedure that runs inside
 * GuardedOutletCatalogWrite for the menu's outlet, and the assignments are then re-read.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Channels;
using SkiaSharp;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    public async Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken = default)
    {
        var tenantId = currentUser.IsSuperAdmin ? (int?)null : currentUser.ClientTenantId;
        // The code is trimmed and upper-cased before the duplicate check, so " save10 " and
        // "SAVE10" are treated as the same code.
        var code = request.Code.Trim().ToUpperInvariant();
        // The coupon's own Id is excluded, so re-saving a coupon with its unchanged code passes;
        // only coupons in the caller's scope are compared.
        var exists = await TenantDiscountCoupons()
            .FirstOrDefaultAsync(coupon => coupon.Id != request.Id && coupon.Code == code, cancellationToken);
        if (exists is not null)
        {
            throw new BusinessRuleException("A coupon with this code already exists.");
        }

        DiscountCoupon coupon;
        // An Id above zero means an update. The lookup uses the tenant filter, so a coupon of
        // another client is reported as not found and is not edited.
        if (request.Id > 0)
        {
            coupon = await TenantDiscountCoupons().FirstOrDefaultAsync(item => item.Id == request.Id, cancellationToken)
                ?? throw new BusinessRuleException("Coupon was not found.");
        }
        else
        {
            coupon = new DiscountCoupon { ClientTenantId = tenantId, CreatedAt = DateTime.UtcNow };
            context.DiscountCoupons.Add(coupon);
        }

        // For updates this writes back the same value, because the lookup already filtered on this
        // tenantId.
        coupon.ClientTenantId = tenantId;
        var outletIds = NormalizeOutletIds(request.OutletIds);
        // The single OutletId is used only when the list is empty. OutletIds [3,7] gives OutletId
        // null and csv "3,7"; an empty list with OutletId 5 gives 5 and "5"; neither gives null
        // and "".
        if (!outletIds.Any() && request.OutletId.HasValue) outletIds.Add(request.OutletId.Value);
        coupon.OutletId = outletIds.Count == 1 ? outletIds[0] : null;
        coupon.OutletIdsCsv = string.Join(',', outletIds);
        coupon.Code = code;
        coupon.Name = request.Name.Trim();
        coupon.DiscountType = request.DiscountType;
        coupon.Value = request.Value;
        coupon.MaximumDiscount = request.MaximumDiscount;
        coupon.MinimumSubtotal = request.MinimumSubtotal;
        coupon.MaxRedemptions = request.MaxRedemptions;
        coupon.MaxRedemptionsPerCustomer = request.MaxRedemptionsPerCustomer;
        coupon.CustomerId = request.CustomerId;
        coupon.CustomerPhone = request.CustomerPhone;
        coupon.CategoryId = request.CategoryId;
        coupon.ProductId = request.ProductId;
        coupon.FirstOrderOnly = request.FirstOrderOnly;
        coupon.SingleUsePerCustomer = request.SingleUsePerCustomer;
        coupon.ApprovalThresholdAmount = request.ApprovalThresholdAmount;
        coupon.ApprovalThresholdPercent = request.ApprovalThresholdPercent;
        coupon.ActiveDaysCsv = request.ActiveDaysCsv;
        coupon.ActiveStartTime = request.ActiveStartTime;
        coupon.ActiveEndTime = request.ActiveEndTime;
        var startsAt = request.StartsAt ?? DateTime.UtcNow;
        // A missing StartsAt defaults to now. An Unspecified kind is read as server local time, so
        // 10:00 on a UTC+2 server is stored as 08:00 UTC. ExpiresAt follows the same rule, and
        // null stays null.
        coupon.StartsAt = (startsAt.Kind != DateTimeKind.Unspecified ? startsAt : DateTime.SpecifyKind(startsAt, DateTimeKind.Local)).ToUniversalTime();
        coupon.ExpiresAt = request.ExpiresAt.HasValue
            ? (request.ExpiresAt.Value.Kind != DateTimeKind.Unspecified ? request.ExpiresAt.Value : DateTime.SpecifyKind(request.ExpiresAt.Value, DateTimeKind.Local)).ToUniversalTime()
            : null;
        coupon.IsActive = request.IsActive;
        coupon.UpdatedAt = DateTime.UtcNow;

        await context.SaveChangesAsync(cancellationToken);
        // The coupon is reloaded with its navigations so the DTO can show related names.
        // FirstAsync throws if the row is missing.
        var saved = await context.DiscountCoupons
            .Include(item => item.Outlet)
            .Include(item => item.Customer)
            .Include(item => item.Category)
            .Include(item => item.Product)
            .FirstAsync(item => item.Id == coupon.Id, cancellationToken);
        return ToDiscountCouponDto(saved, 0m);
    }

    public async Task<MenuAssignmentsDto> SaveMenuAssignmentsAsync(MenuAssignmentUpsertDto request, CancellationToken ct = default)
    {
        // SingleAsync throws when no menu has this Id, before any write is attempted.
        var outlet = await context.Menus.Where(x => x.Id == request.MenuId).Select(x => x.OutletId).SingleAsync(ct);
        return await GuardedOutletCatalogWrite(outlet, async () =>
        {
            // Ids are deduplicated and joined, so category ids [4,4,9] are sent as "4,9".
            await ExecuteProcedureAsync("dbo.usp_OwnerAdmin_SaveMenuAssignments", ct, ("@MenuId", request.MenuId),
                ("@CategoryIds", string.Join(',', request.CategoryIds.Distinct())), ("@ProductIds", string.Join(',', request.ProductIds.Distinct())),
                ("@ClientTenantId", TenantScope));
            return await GetMenuAssignmentsAsync(request.MenuId, ct);
        }, ct);
    }

    /// <summary>
    /// Coupons of the caller's client; a super admin works with the platform coupons, which have
    /// no client.
    /// </summary>
    private IQueryable<DiscountCoupon> TenantDiscountCoupons()
    {
        // Under EF Core's default null semantics, a null tenantId matches rows whose
        // ClientTenantId is null.
        var tenantId = currentUser.IsSuperAdmin ? (int?)null : currentUser.ClientTenantId;
        return context.DiscountCoupons.Where(x => x.ClientTenantId == tenantId);
    }
}
