/*
 * Tests the product service's compatibility groups and its bulk import, using fake product,
 * feature and stock-movement repositories. Each call builds a service for an owner of tenant 1.
 * CallsTo then shows whether anything reached the repository.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Catalog;

public class ProductServiceTests
{
    private readonly Fake<IProductRepository> _repository = Fake<IProductRepository>.Create();
    private readonly Fake<ITenantFeatureRepository> _features = Fake<ITenantFeatureRepository>.Create();
    private readonly Fake<IStockMovementRepository> _stock = Fake<IStockMovementRepository>.Create();
    private readonly TestWork _work = new();

    private ProductService Service() => new(_repository.Object, _work.UnitOfWork.Object,
        new TestUser { RoleCode = "OWNER", ClientTenantId = 1 }, _features.Object, _stock.Object);

    [Fact]
    public async Task CompatibilityGroupsNormaliseModelsAndGetAFreeCode()
    {
        // The code derived from the group name is already taken, so the new group must take a
        // numbered code instead.
        _repository.On["GetCompatibilityGroupsAsync"] = _ => new List<ProductCompatibilityGroup> { new() { Code = "FIT-IPHONE-FIT" } };

        // The request's tenant id of 7 is expected to be replaced by the user's tenant 1.
        var group = await Service().SaveCompatibilityGroupAsync(new ProductCompatibilityGroupUpsertDto
        {
            ClientTenantId = 7, Name = " iPhone fit ", SupportedModels = "iphone 12, iPhone 12 / iPhone 13\nPixel 8;"
        });

        Assert.Equal(("FIT-IPHONE-FIT-2", "IPHONE FIT", "IPHONE 12\nIPHONE 13\nPIXEL 8", (int?)1), (group.Code, group.Name, group.SupportedModels, group.ClientTenantId));
        // A single model of 81 characters is refused, and so is a list that holds only separators.
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveCompatibilityGroupAsync(
            new ProductCompatibilityGroupUpsertDto { Name = "Long", SupportedModels = new string('X', 81) }));
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveCompatibilityGroupAsync(
            new ProductCompatibilityGroupUpsertDto { Name = "Empty", SupportedModels = " ,; / " }));
    }

    [Fact]
    public async Task BulkImportReportsEachInvalidRowWithoutSavingIt()
    {
        _repository.On["GetCategoriesAsync"] = _ => new List<Category>
        {
            new() { Id = 1, Name = "Drinks", ClientTenantId = 1, OutletId = 3 },
            new() { Id = 2, Name = "Cold", ParentCategoryId = 1, ClientTenantId = 1, OutletId = 3 }
        };
        // Every row sells at 10, so failures can come only from the name, the category path or the
        // variants.
        ProductBulkImportRowDto Row(int number, string? name, string path, string? variants = null) =>
            new() { RowNumber = number, Name = name, CategoryPath = path, Variants = variants, SellingPrice = 10m };

        // Row 3's path resolves despite its lower case and then fails on a variant with no price.
        // Row 4 finds Cold by name alone and then fails on a zero price.
        var result = await Service().BulkImportAsync(new ProductBulkImportRequestDto
        {
            OutletId = 3,
            Rows = [Row(1, " ", "Cold"), Row(2, "Cola", "Drinks"), Row(3, "Cola", "drinks > cold", "Red"), Row(4, "Cola", "Cold", "Red:0")]
        });

        Assert.Equal((4, 0, 4), (result.TotalRows, result.CreatedCount, result.FailedCount));
        Assert.Equal(new[]
        {
            "Product name is required.",
            "Category 'Drinks' was not found for the selected outlet.",
            "Variant 'Red' must use Name:Price or Name:Purchase:Price.",
            "Variant 'Red:0' has an invalid selling price."
        }, result.Rows.Select(x => x.Message));
        // When every row fails, no product is added.
        Assert.Empty(_repository.CallsTo("AddAsync"));
    }
}
