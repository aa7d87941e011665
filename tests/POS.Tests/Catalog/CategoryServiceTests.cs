/*
 * Tests the category service's writes, deletes and photo handling with a fake repository that
 * reads and writes the _stored list, plus unit-of-work and write-guard fakes from TestWork. A
 * fresh service is built per call with the acting user, so tests switch between a manager of
 * outlets 3 and 4, a cashier of outlet 4 and a user of another tenant. Assertions read the
 * returned DTOs and the recorded calls that show which locks, guard checks, saves, commits and
 * rollbacks each operation made.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Catalog;

public class CategoryServiceTests
{
    private readonly Fake<ICategoryRepository> _repository = Fake<ICategoryRepository>.Create();
    private readonly TestWork _work = new();
    private readonly List<Category> _stored = [];
    private readonly TestUser _manager = new() { RoleCode = "MANAGER", ClientTenantId = 1, Outlets = [3, 4] };

    public CategoryServiceTests()
    {
        // Outlets 3 and 4 belong to tenant 1 and any other outlet is unknown, which is how outlet
        // 8 is refused below.
        _repository.On["GetOutletClientTenantIdAsync"] = args => (int)args[0]! switch { 3 or 4 => (int?)1, _ => null };
        // The outlet id arrives as the call's second argument.
        _repository.On["GetAllAsync"] = args => _stored.Where(x => x.OutletId == (int?)args[1]).ToList();
        _repository.On["GetByIdAsync"] = args => _stored.FirstOrDefault(x => x.Id == (int)args[0]!);
        _repository.On["AddAsync"] = args =>
        {
            var category = (Category)args[0]!;
            // New categories get ids from 50 upward, e.g. 50 for the first add into an empty list.
            category.Id = 50 + _stored.Count;
            _stored.Add(category);
            return Task.CompletedTask;
        };
    }

    private CategoryService Service(TestUser user) => new(_repository.Object, _work.UnitOfWork.Object, user, _work.Guard.Object);

    /// <summary>
    /// Seeds a tenant-1 category in outlet 3 unless told otherwise; a null parent id makes it top
    /// level.
    /// </summary>
    private Category Stored(int id, string name, int? parentId = null, int outletId = 3)
    {
        var category = new Category { Id = id, ClientTenantId = 1, OutletId = outletId, ParentCategoryId = parentId, Name = name };
        _stored.Add(category);
        return category;
    }

    [Fact]
    public async Task SaveCreatesTheCategoryInTheOutletTenantInsideOneTransaction()
    {
        var parent = Stored(1, "Drinks");

        // The request's ClientTenantId of 99 is ignored: the saved tenant is outlet 3's tenant 1,
        // and name and description come back trimmed.
        var saved = await Service(_manager).SaveAsync(new CategoryUpsertDto
        {
            ClientTenantId = 99, OutletId = 3, ParentCategoryId = parent.Id, Name = "  Cold  ", Description = " Chilled "
        });

        Assert.Equal(("Cold", "Chilled", 1, 3, (int?)1), (saved.Name, saved.Description, saved.ClientTenantId, saved.OutletId, saved.ParentCategoryId));
        // One catalogue lock, one guard check for outlet 3, one save and one commit make up the
        // single transaction.
        Assert.Single(_repository.CallsTo("LockCatalogueWriteAsync"));
        Assert.Equal(3, (int)_work.Guard.CallsTo("EnsureCloudWriteAllowedAsync").Single()[0]!);
        Assert.Single(_work.UnitOfWork.CallsTo("SaveChangesAsync"));
        Assert.Single(_work.UnitOfWork.CallsTo("CommitTransactionAsync"));
    }

    [Fact]
    public async Task OutletAssignmentIsACloudConfigurationWriteThatSkipsTheOperationalGuard()
    {
        // Unlike SaveAsync, this path makes no call to the cloud write guard.
        await Service(_manager).SaveOutletAssignmentAsync(new CategoryUpsertDto { OutletId = 4, Name = "General" });

        Assert.Empty(_work.Guard.CallsTo("EnsureCloudWriteAllowedAsync"));
        Assert.Equal(4, _stored.Single().OutletId);
    }

    [Fact]
    public async Task InvalidCategoriesAreRefusedAndRolledBack()
    {
        var drinks = Stored(1, "Drinks");
        Stored(2, "Cold", drinks.Id);
        Stored(3, "Cans", 2);
        var service = Service(_manager);

        async Task<string> Refused(CategoryUpsertDto request) =>
            (await Assert.ThrowsAsync<BusinessRuleException>(() => service.SaveAsync(request))).Message;

        // COLD clashes with Cold under the same parent regardless of case; Drinks under Cans would
        // be a cycle, since Cans sits under Cold under Drinks; Cold cannot be its own parent or
        // move from outlet 3 to 4; a blank name fails; outlet 8 has no tenant.
        Assert.Contains("already exists", await Refused(new CategoryUpsertDto { OutletId = 3, ParentCategoryId = 1, Name = "COLD" }));
        Assert.Contains("own sub-categories", await Refused(new CategoryUpsertDto { Id = 1, OutletId = 3, ParentCategoryId = 3, Name = "Drinks" }));
        Assert.Contains("own parent", await Refused(new CategoryUpsertDto { Id = 2, OutletId = 3, ParentCategoryId = 2, Name = "Cold" }));
        Assert.Contains("original business and outlet", await Refused(new CategoryUpsertDto { Id = 2, OutletId = 4, Name = "Cold" }));
        Assert.Contains("name is required", await Refused(new CategoryUpsertDto { OutletId = 3, Name = " " }));
        Assert.Contains("Outlet was not found", await Refused(new CategoryUpsertDto { OutletId = 8, Name = "Tea" }));
        // Six rollbacks, one per refused request, and no SaveChangesAsync show each refusal
        // happens inside the transaction.
        Assert.Equal(6, _work.UnitOfWork.CallsTo("RollbackTransactionAsync").Count());
        Assert.Empty(_work.UnitOfWork.CallsTo("SaveChangesAsync"));
    }

    [Fact]
    public async Task WritesOutsideTheCallersOutletsAreForbidden()
    {
        var cashier = new TestUser { RoleCode = "CASHIER", ClientTenantId = 1, Outlets = [4] };

        // The cashier holds only outlet 4, so writing to outlet 3 is refused before anything is
        // added.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            Service(cashier).SaveAsync(new CategoryUpsertDto { OutletId = 3, Name = "Tea" }));
        Assert.Empty(_stored);
    }

    [Fact]
    public async Task DeleteKeepsCategoriesThatStillHoldSubCategoriesOrProducts()
    {
        var parent = Stored(1, "Drinks");
        // The parent holds an active sub-category and the leaf an active product, so both deletes
        // are refused; the empty category reaches Remove as the same instance.
        parent.SubCategories.Add(new Category { Id = 2, IsActive = true });
        var leaf = Stored(5, "Snacks");
        leaf.Products.Add(new Product { Id = 9, IsActive = true });
        var empty = Stored(6, "Old");
        var service = Service(_manager);

        await Assert.ThrowsAsync<BusinessRuleException>(() => service.DeleteAsync(parent.Id));
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.DeleteAsync(leaf.Id));
        await service.DeleteAsync(empty.Id);

        Assert.Same(empty, _repository.CallsTo("Remove").Single()[0]);
    }

    [Fact]
    public async Task PhotosNeedTheCallersTenantAndAProcessorForNewContent()
    {
        var category = Stored(1, "Drinks");
        // The stored image, its SHA-256 hex and its size all describe the same three bytes, so
        // re-sending that content matches the stored hash.
        category.ImageBase64 = Convert.ToBase64String([1, 2, 3]);
        category.ImageSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData([1, 2, 3]));
        category.ImageSizeBytes = 3;
        _repository.On["GetPhotoByIdAsync"] = _ => category;

        var photo = await Service(_manager).GetPhotoAsync(1);
        Assert.Equal((category.ImageSha256, 3), (photo!.Sha256, photo.SizeBytes));
        // A user of tenant 2 may not read a tenant-1 photo.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            Service(new TestUser { ClientTenantId = 2 }).GetPhotoAsync(1));

        // Re-sending the stored thumbnail keeps it; other content needs a photo processor.
        var kept = await Service(_manager).SavePhotoAsync(1, new CataloguePhotoChangeDto { ContentBase64 = category.ImageBase64 });
        Assert.Equal(category.ImageSha256, kept!.ImageSha256);
        // No photo processor is given to the service, so any content other than the stored
        // thumbnail is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service(_manager).SavePhotoAsync(1,
            new CataloguePhotoChangeDto { ContentBase64 = Convert.ToBase64String([9]) }));
        // An empty change clears the photo in the result and ImageBase64 on the entity; id 77 is
        // not in the stored list and gives null.
        var removed = await Service(_manager).SavePhotoAsync(1, new CataloguePhotoChangeDto());
        Assert.Null(removed!.ImageSha256);
        Assert.Null(category.ImageBase64);
        Assert.Null(await Service(_manager).SavePhotoAsync(77, new CataloguePhotoChangeDto()));
    }
}
