/*
 * Builds two outlets, one cake product and four coupons with different limits, then quotes codes
 * through OwnerAdminRepository as the owner of the first outlet. Quote sends a bill of two lines:
 * the cake line, and the rest of the subtotal under another product id. Product-scoped coupons
 * therefore see only the cake amount, while bill-wide coupons see the whole subtotal.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Tests.Admin;

namespace POS.Tests.OutletSync;

/// <summary>
/// Coupon quoting through OwnerAdminRepository on the project's own model in an in-memory SQLite
/// database: the quote is what billing charges, so its scope, minimum and caps are the rules.
/// </summary>
public sealed class CouponQuoteTests : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly PosDbContext _db;
    private readonly OwnerAdminRepository _repository;
    /// <summary>
    /// These ids are captured after saving, for Quote and the outlet-scope test.
    /// </summary>
    private readonly int _outlet;
    private readonly int _otherOutlet;
    private readonly int _cake;

    public CouponQuoteTests()
    {
        _connection.Open();
        _db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(_connection).Options);
        _db.Database.EnsureCreated();
        var outlet = new Outlet { Name = "Main", ClientTenantId = 1 };
        var other = new Outlet { Name = "Second", ClientTenantId = 1 };
        _db.Outlets.AddRange(outlet, other);
        // Saves in stages because each row needs the id generated for the row before: outlet, then
        // category, then product, then coupons.
        _db.SaveChanges();
        var category = new Category { Name = "Cakes", ClientTenantId = 1, OutletId = outlet.Id };
        _db.Categories.Add(category);
        _db.SaveChanges();
        var cake = new Product { Name = "Cake", ClientTenantId = 1, CategoryId = category.Id };
        _db.Products.Add(cake);
        _db.SaveChanges();
        (_outlet, _otherOutlet, _cake) = (outlet.Id, other.Id, cake.Id);
        // Starting a day earlier means every coupon is already active.
        var start = DateTime.UtcNow.AddDays(-1);
        _db.DiscountCoupons.AddRange(
            new DiscountCoupon { ClientTenantId = 1, Code = "TENOFF", Name = "Ten off", DiscountType = DiscountCouponTypes.Percent, Value = 10m, MaximumDiscount = 50m, MinimumSubtotal = 100m, StartsAt = start },
            new DiscountCoupon { ClientTenantId = 1, Code = "CAKE80", Name = "Cake", DiscountType = DiscountCouponTypes.Fixed, Value = 80m, ProductId = cake.Id, StartsAt = start },
            new DiscountCoupon { ClientTenantId = 1, Code = "SECOND", Name = "Second only", DiscountType = DiscountCouponTypes.Fixed, Value = 500m, OutletId = other.Id, OutletIdsCsv = other.Id.ToString(), StartsAt = start },
            new DiscountCoupon { ClientTenantId = 1, Code = "USEDUP", Name = "Used up", DiscountType = DiscountCouponTypes.Fixed, Value = 400m, MaxRedemptions = 2, RedeemedCount = 2, StartsAt = start });
        _db.SaveChanges();
        // The repository user lists only the first outlet.
        _repository = new OwnerAdminRepository(_db, new TestUser { ClientTenantId = 1, RoleCode = "OWNER", Outlets = [outlet.Id] });
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    private Task<DiscountCouponDto> Quote(string code, decimal subTotal, decimal cakeLine, bool bestOffer = false, int? outlet = null) =>
        _repository.QuoteCouponRedemptionAsync(new CouponRedemptionQuoteDto
        {
            Code = code, OutletId = outlet ?? _outlet, SubTotal = subTotal,
            Items = [new CouponRedemptionItemDto { ProductId = _cake, LineSubTotal = cakeLine }, new CouponRedemptionItemDto { ProductId = _cake + 1000, LineSubTotal = subTotal - cakeLine }]
        }, bestOffer);

    [Fact]
    public async Task A_percent_coupon_is_capped_and_needs_its_minimum_bill()
    {
        // Matching ignores case and a trailing space. 10% of 1000 is 100, capped at 50; 10% of
        // 123.40 is 12.34; 99.99 is below the 100 minimum, so no quote is returned.
        Assert.Equal(50m, (await Quote("tenoff ", 1000m, 0m)).QuotedDiscount);
        Assert.Equal(12.34m, (await Quote("TENOFF", 123.40m, 0m)).QuotedDiscount);
        Assert.Null(await Quote("TENOFF", 99.99m, 0m));
    }

    [Fact]
    public async Task A_product_coupon_discounts_only_that_products_lines()
    {
        // The fixed 80 is limited to the cake line: 60 when the line is 60, 80 when the line is
        // 200, and no quote when there is no cake.
        Assert.Equal(60m, (await Quote("CAKE80", 500m, 60m)).QuotedDiscount);
        Assert.Equal(80m, (await Quote("CAKE80", 500m, 200m)).QuotedDiscount);
        Assert.Null(await Quote("CAKE80", 500m, 0m));
    }

    [Fact]
    public async Task The_best_offer_respects_outlet_scope_and_redemption_caps()
    {
        // With no code, a bill of 1000 with a 300 cake line sets TENOFF's 50 against CAKE80's 80.
        // SECOND is limited to the other outlet, and USEDUP has used 2 of its 2 redemptions.
        var best = await Quote("", 1000m, 300m, bestOffer: true);
        Assert.Equal(("CAKE80", 80m), (best.Code, best.QuotedDiscount));
        Assert.Null(await Quote("SECOND", 1000m, 0m));
        // SECOND applies in full at its own outlet, even though the repository user lists only the
        // first outlet.
        Assert.Equal(500m, (await Quote("SECOND", 1000m, 0m, outlet: _otherOutlet)).QuotedDiscount);
        Assert.Null(await Quote("USEDUP", 1000m, 0m));
    }
}
