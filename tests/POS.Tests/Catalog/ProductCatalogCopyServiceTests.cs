/*
 * Tests copying one outlet's product catalogue into another outlet of the same business, through
 * both preview and copy runs. The constructor sets up fake category and product services that
 * answer by outlet. Outlet 1 holds Drinks > Cold with four products, and outlet 2 already holds
 * DRINKS and one product. Each saved category gets an id counting up from 20, so a test can follow
 * which new category each copied product lands in. Service defaults to an owner of tenant 1, and
 * Request copies outlet 1 into outlet 2 with CopyQuantities.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Catalog;

public class ProductCatalogCopyServiceTests
{
    private readonly Fake<ICategoryRepository> _categoryRepository = Fake<ICategoryRepository>.Create();
    private readonly Fake<IProductRepository> _productRepository = Fake<IProductRepository>.Create();
    private readonly Fake<ICategoryService> _categories = Fake<ICategoryService>.Create();
    private readonly Fake<IProductService> _products = Fake<IProductService>.Create();
    private readonly Guid _sharedMaster = Guid.NewGuid();

    public ProductCatalogCopyServiceTests()
    {
        // Every outlet reports tenant 1, so both outlets belong to the caller's business.
        _categoryRepository.On["GetOutletClientTenantIdAsync"] = _ => (int?)1;
        // Outlet 1 has DRINKS > COLD; outlet 2 already has DRINKS.
        _categories.On["GetAllAsync"] = args => (int?)args[1] == 1
            ? new List<CategoryDto> { new() { Id = 1, Name = "Drinks" }, new() { Id = 2, Name = "Cold", ParentCategoryId = 1 } }
            : new List<CategoryDto> { new() { Id = 11, Name = "DRINKS" } };
        // Products are picked by the fourth argument, the outlet id. Categories above are picked
        // by the second argument.
        _products.On["GetAllAsync"] = args => (int?)args[3] == 1
            ? new List<ProductDto>
            {
                new() { Id = 101, Name = "Cola", CategoryId = 2, Barcode = "111", StockQuantity = 9, Variants = [new() { Name = "1L", Barcode = "112", StockQuantity = 4 }] },
                new() { Id = 102, Name = "Juice", CategoryId = 1, Barcode = "222" },
                new() { Id = 103, Name = "Tea", CategoryId = 2, Barcode = "333" },
                new() { Id = 104, Name = "Soda", CategoryId = 2, Barcode = "444", CatalogMasterSyncId = _sharedMaster }
            }
            : new List<ProductDto> { new() { Id = 201, Name = "Ice Tea", CategoryId = 11, Barcode = "333", CatalogMasterSyncId = _sharedMaster } };
        // The lambda below captures this counter, so each saved category takes the next id: first
        // 20, then 21.
        var nextCategoryId = 20;
        _categories.On["SaveOutletAssignmentAsync"] = args =>
        {
            var request = (CategoryUpsertDto)args[0]!;
            return new CategoryDto { Id = nextCategoryId++, Name = request.Name, ParentCategoryId = request.ParentCategoryId, OutletId = request.OutletId };
        };
    }

    private ProductCatalogCopyService Service(TestUser? user = null) => new(_categoryRepository.Object, _productRepository.Object,
        _categories.Object, _products.Object, user ?? new TestUser { RoleCode = "OWNER", ClientTenantId = 1 });

    private static ProductCatalogCopyRequestDto Request() => new() { ClientTenantId = 1, SourceOutletId = 1, DestinationOutletId = 2, StockMode = "CopyQuantities" };

    [Fact]
    public async Task PreviewClassifiesEachSourceProduct()
    {
        var preview = await Service().PreviewAsync(Request());

        // Items come back in name order with upper-cased paths. Juice sits directly under Drinks,
        // so it is placed in a GENERAL child.
        Assert.Equal(new[] { ("Cola", "Ready", "DRINKS > COLD"), ("Juice", "Ready", "DRINKS > GENERAL"), ("Soda", "AlreadyShared", "DRINKS > COLD"), ("Tea", "Conflict", "DRINKS > COLD") },
            preview.Items.Select(x => (x.ProductName, x.Status, x.CategoryPath)));
        Assert.Equal((4, 2, 1, 1), (preview.SourceProductCount, preview.ReadyToShare, preview.AlreadyShared, preview.Conflicts));
        // Drinks matches DRINKS whatever the case, while Cold and General must be created.
        Assert.Equal((1, 2), (preview.CategoriesMatched, preview.CategoriesToCreate));
    }

    [Fact]
    public async Task CopyBuildsTheMissingCategoriesAndCreatesReadyProductsWithZeroStock()
    {
        var result = await Service().CopyAsync(Request());

        var createdCategories = _categories.CallsTo("SaveOutletAssignmentAsync").Select(x => (CategoryUpsertDto)x[0]!).ToList();
        // Both new categories hang under the destination's existing DRINKS, which has id 11.
        Assert.Equal(new[] { ("Cold", (int?)11), ("General", (int?)11) }, createdCategories.Select(x => (x.Name, x.ParentCategoryId)));
        Assert.All(createdCategories, x => Assert.Equal((1, 2), (x.ClientTenantId!.Value, x.OutletId!.Value)));
        var products = _products.CallsTo("SaveOutletAssignmentAsync").Select(x => (ProductUpsertDto)x[0]!).ToList();
        // Cola lands in the new Cold (20) and Juice in the new General (21). Tea and Soda are
        // never saved.
        Assert.Equal(new[] { ("Cola", 20), ("Juice", 21) }, products.Select(x => (x.Name, x.CategoryId)));
        // Even under CopyQuantities, product and variant stock add up to zero for every saved
        // product, which is why the warning is raised.
        Assert.All(products, x => Assert.Equal((0, 2, 1), (x.StockQuantity + x.Variants.Sum(v => v.StockQuantity), x.OutletId!.Value, x.ClientTenantId!.Value)));
        // The skipped count of 2 is the one already shared product plus the one conflicting
        // product.
        Assert.Equal((2, 2, 1, 1, 2), (result.ProductsCreated, result.ProductsSkipped, result.ProductsAlreadyShared, result.ProductsConflicting, result.CategoriesCreated));
        Assert.Contains(result.Warnings, warning => warning.StartsWith("Stock was kept at zero."));
    }

    [Fact]
    public async Task CopyingIsLimitedToDifferentOutletsOfTheCallersBusiness()
    {
        // A copy whose source and destination are the same outlet is refused.
        var sameOutlet = Request();
        sameOutlet.DestinationOutletId = 1;
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().PreviewAsync(sameOutlet));

        // A request for tenant 2 from a tenant 1 user is refused.
        var otherBusiness = Request();
        otherBusiness.ClientTenantId = 2;
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().PreviewAsync(otherBusiness));

        // A user with no role is refused access. The Empty check below also shows that no call in
        // this test saved a product.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Service(new TestUser { ClientTenantId = 5 }).CopyAsync(Request()));
        Assert.Empty(_products.CallsTo("SaveOutletAssignmentAsync"));
    }
}
