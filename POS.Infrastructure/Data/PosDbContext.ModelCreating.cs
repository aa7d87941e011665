/*
 * Builds the EF Core model for this context in three steps: the base configuration, then keys,
 * indexes, relations and decimal precision for the custom-order tables, then fixed seed rows.
 * After that it generates a tenant query filter for each root entity that carries an int or int?
 * ClientTenantId. The filter is an expression tree over this context instance, so the tenant id
 * and bypass flag come from the context's non-public TenantFilterId and TenantFilterBypass
 * properties when a query runs, not when the model is built. Custom-order child rows point at
 * their order through a composite key that includes the tenant and outlet.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Entities;

namespace POS.Infrastructure.Data;

public partial class PosDbContext : DbContext, IUnitOfWork
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // The custom-order and seed configuration runs before the filter loop so that every entity
        // type it adds is in the model when GetEntityTypes enumerates it.
        ConfigureCustomOrders(modelBuilder);
        Seed(modelBuilder);
        // Every root entity with a ClientTenantId sees only the signed-in tenant's rows, unless the
        // filter is bypassed (super admin or no user). Tables the Cloud change catalog marks
        // GlobalOrTenant also show their shared NULL-tenant rows, and archived outlets stay hidden
        // from everyone. IgnoreQueryFilters lifts it where a caller scopes by hand.
        var context = System.Linq.Expressions.Expression.Constant(this);
        // Both lookups ask only for non-public instance properties. If either property is renamed
        // or made public, GetProperty returns null and Expression.Property throws, which stops
        // model creation.
        var tenantId = System.Linq.Expressions.Expression.Property(context,
            typeof(PosDbContext).GetProperty(nameof(TenantFilterId), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!);
        var bypass = System.Linq.Expressions.Expression.Property(context,
            typeof(PosDbContext).GetProperty(nameof(TenantFilterBypass), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!);
        // Table names from the catalog are compared without regard to case.
        var sharedTables = OutletCloudChangeCatalog.Contracts.Where(x => x.ScopeKind == OutletCloudChangeScopeKind.GlobalOrTenant)
            .Select(x => x.TableName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Derived types are skipped because EF Core only accepts a query filter on the root of a
        // hierarchy, and the root's filter already covers them. Owned types are skipped because
        // they load with their owner.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(x => x.BaseType is null && !x.IsOwned()))
        {
            var property = entityType.ClrType.GetProperty("ClientTenantId");
            // A type whose ClientTenantId has any other type, such as long or string, gets no
            // tenant filter at all.
            if (property is null || (property.PropertyType != typeof(int) && property.PropertyType != typeof(int?)))
                continue;
            var row = System.Linq.Expressions.Expression.Parameter(entityType.ClrType, "row");
            // Converting to int? gives int and int? columns the same shape for the comparisons
            // below.
            var rowTenant = System.Linq.Expressions.Expression.Convert(
                System.Linq.Expressions.Expression.Property(row, property), typeof(int?));
            // For example, with TenantFilterId 5 and no bypass, only rows whose ClientTenantId is
            // 5 pass. With bypass true, the OrElse passes every row.
            var body = System.Linq.Expressions.Expression.OrElse(bypass,
                System.Linq.Expressions.Expression.Equal(rowTenant, tenantId));
            // For shared tables the predicate becomes bypass || tenant == id || tenant == null.
            if (sharedTables.Contains(entityType.GetTableName() ?? ""))
                body = System.Linq.Expressions.Expression.OrElse(body, System.Linq.Expressions.Expression.Equal(
                    rowTenant, System.Linq.Expressions.Expression.Constant(null, typeof(int?))));
            // The IsDeleted check wraps the whole tenant predicate with AndAlso, so bypass cannot
            // reveal deleted outlets. Outlet.IsDeleted must be a bool for Not to build.
            if (entityType.ClrType == typeof(Outlet))
                body = System.Linq.Expressions.Expression.AndAlso(System.Linq.Expressions.Expression.Not(
                    System.Linq.Expressions.Expression.Property(row, nameof(Outlet.IsDeleted))), body);
            // Calling HasQueryFilter replaces any unnamed filter set earlier for the same type.
            modelBuilder.Entity(entityType.ClrType).HasQueryFilter(
                System.Linq.Expressions.Expression.Lambda(body, row));
        }
    }

    /// <summary>
    /// Maps CustomOrder, its six child collections, its commands, booking channels and public
    /// submissions.
    /// </summary>
    private static void ConfigureCustomOrders(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<CustomOrder>();
        entity.HasKey(x => x.Id);
        // The alternate key (Id, ClientTenantId, OutletId) is the principal for every child
        // foreign key below. Because of it, a child row can only reference an order with the same
        // tenant and outlet.
        entity.HasAlternateKey(x => new { x.Id, x.ClientTenantId, x.OutletId });
        // Order numbers need only be unique within one tenant and outlet.
        entity.HasIndex(x => new { x.ClientTenantId, x.OutletId, x.OrderNumber }).IsUnique();
        // The filter lets any number of orders have no submission, while one submission yields at
        // most one order per tenant and outlet.
        entity.HasIndex(x => new { x.ClientTenantId, x.OutletId, x.SourceSubmissionId }).IsUnique().HasFilter("[SourceSubmissionId] IS NOT NULL");
        entity.Property(x => x.WeightKg).HasPrecision(10, 3);
        // These columns are looked up by string name, so renaming a property is not caught by the
        // compiler.
        foreach (var propertyName in new[] { "Subtotal", "DiscountAmount", "TaxAmount", "TotalAmount", "AdvanceRequired", "PaidAmount", "EstimatedCost", "DeliveryFee", "DeliveryDistanceKm" })
            entity.Property(propertyName).HasPrecision(18, 2);
        // Gives each child its own Id key plus an index for loading every child of one order in
        // one tenant and outlet.
        void ConfigureChild<T>(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<T> child)
            where T : CustomOrderScopedChild
        {
            child.HasKey(x => x.Id);
            child.HasIndex(x => new { x.ClientTenantId, x.OutletId, x.CustomOrderId });
        }
        ConfigureChild(modelBuilder.Entity<CustomOrderLine>());
        // The same pattern repeats for each child: a composite foreign key onto the alternate key,
        // with Restrict. With Restrict, deleting an order that still has children fails instead of
        // removing them.
        modelBuilder.Entity<CustomOrderLine>().HasOne(x => x.CustomOrder).WithMany(x => x.Lines)
            .HasForeignKey(x => new { x.CustomOrderId, x.ClientTenantId, x.OutletId })
            .HasPrincipalKey(x => new { x.Id, x.ClientTenantId, x.OutletId })
            .OnDelete(DeleteBehavior.Restrict);
        ConfigureChild(modelBuilder.Entity<CustomOrderAttachment>());
        modelBuilder.Entity<CustomOrderAttachment>().HasOne(x => x.CustomOrder).WithMany(x => x.Attachments)
            .HasForeignKey(x => new { x.CustomOrderId, x.ClientTenantId, x.OutletId })
            .HasPrincipalKey(x => new { x.Id, x.ClientTenantId, x.OutletId })
            .OnDelete(DeleteBehavior.Restrict);
        ConfigureChild(modelBuilder.Entity<CustomOrderPayment>());
        modelBuilder.Entity<CustomOrderPayment>().HasOne(x => x.CustomOrder).WithMany(x => x.Payments)
            .HasForeignKey(x => new { x.CustomOrderId, x.ClientTenantId, x.OutletId })
            .HasPrincipalKey(x => new { x.Id, x.ClientTenantId, x.OutletId })
            .OnDelete(DeleteBehavior.Restrict);
        ConfigureChild(modelBuilder.Entity<CustomOrderStatusEvent>());
        modelBuilder.Entity<CustomOrderStatusEvent>().HasOne(x => x.CustomOrder).WithMany(x => x.StatusEvents)
            .HasForeignKey(x => new { x.CustomOrderId, x.ClientTenantId, x.OutletId })
            .HasPrincipalKey(x => new { x.Id, x.ClientTenantId, x.OutletId })
            .OnDelete(DeleteBehavior.Restrict);
        ConfigureChild(modelBuilder.Entity<CustomOrderProductionTask>());
        modelBuilder.Entity<CustomOrderProductionTask>().HasOne(x => x.CustomOrder).WithMany(x => x.ProductionTasks)
            .HasForeignKey(x => new { x.CustomOrderId, x.ClientTenantId, x.OutletId })
            .HasPrincipalKey(x => new { x.Id, x.ClientTenantId, x.OutletId })
            .OnDelete(DeleteBehavior.Restrict);
        ConfigureChild(modelBuilder.Entity<CustomOrderAccountEntry>());
        modelBuilder.Entity<CustomOrderAccountEntry>().HasOne(x => x.CustomOrder).WithMany(x => x.AccountEntries)
            .HasForeignKey(x => new { x.CustomOrderId, x.ClientTenantId, x.OutletId })
            .HasPrincipalKey(x => new { x.Id, x.ClientTenantId, x.OutletId })
            .OnDelete(DeleteBehavior.Restrict);
        // Quantity keeps three decimals, for example 1.250 kg, while money keeps two and TaxRate
        // keeps four, for example 0.1800.
        modelBuilder.Entity<CustomOrderLine>().Property(x => x.Quantity).HasPrecision(18, 3);
        modelBuilder.Entity<CustomOrderLine>().Property(x => x.UnitPrice).HasPrecision(18, 2);
        modelBuilder.Entity<CustomOrderLine>().Property(x => x.TaxRate).HasPrecision(9, 4);
        modelBuilder.Entity<CustomOrderLine>().Property(x => x.LineTotal).HasPrecision(18, 2);
        modelBuilder.Entity<CustomOrderPayment>().Property(x => x.Amount).HasPrecision(18, 2);
        modelBuilder.Entity<CustomOrderAccountEntry>().Property(x => x.Debit).HasPrecision(18, 2);
        modelBuilder.Entity<CustomOrderAccountEntry>().Property(x => x.Credit).HasPrecision(18, 2);
        var command = modelBuilder.Entity<CustomOrderCommand>();
        command.HasKey(x => x.Id);
        command.HasIndex(x => new { x.ClientTenantId, x.OutletId, x.Id }).IsUnique();
        // This relation has no navigation on either side, but it still binds a command to an order
        // in its own tenant and outlet.
        command.HasOne<CustomOrder>().WithMany()
            .HasForeignKey(x => new { x.CustomOrderId, x.ClientTenantId, x.OutletId })
            .HasPrincipalKey(x => new { x.Id, x.ClientTenantId, x.OutletId })
            .OnDelete(DeleteBehavior.Restrict);

        var channel = modelBuilder.Entity<POS.Shared.Entities.CustomOrderBookingChannel>();
        channel.ToTable("CustomOrderBookingChannels");
        channel.HasKey(x => x.Id);
        // Each tenant and outlet pair can have at most one booking channel.
        channel.HasIndex(x => new { x.ClientTenantId, x.OutletId }).IsUnique();
        channel.Property(x => x.MinimumAdvancePercent).HasPrecision(5, 2);
        channel.Property(x => x.FreeDeliveryRadiusKm).HasPrecision(10, 2);
        channel.Property(x => x.DeliveryFeePerKm).HasPrecision(18, 2);

        var submission = modelBuilder.Entity<POS.Shared.Entities.CustomOrderPublicSubmission>();
        submission.ToTable("CustomOrderPublicSubmissions");
        submission.HasKey(x => x.Id);
        // A second submission with the same RequestHash on the same channel breaks this unique
        // index, so a repeated request cannot create a second row.
        submission.HasIndex(x => new { x.BookingChannelId, x.RequestHash }).IsUnique();
        submission.HasOne<POS.Shared.Entities.CustomOrderBookingChannel>().WithMany().HasForeignKey(x => x.BookingChannelId).OnDelete(DeleteBehavior.Restrict);
    }

    /// <summary>
    /// HasData needs constant values: a fixed timestamp and fixed Ids keep the seed from producing
    /// data changes in every new migration.
    /// </summary>
    private static void Seed(ModelBuilder modelBuilder)
    {
        var seededAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        modelBuilder.Entity<Customer>().HasData(new Customer
        {
            Id = 1,
            Name = "Walk-in Customer",
            PhoneNumber = "0000000000",
            Email = "walkin@local.pos",
            Address = "Store Counter",
            IsActive = true,
            CreatedAt = seededAt
        });

        modelBuilder.Entity<AppSetting>().HasData(new AppSetting
        {
            Id = 1,
            Key = "CurrencyCode",
            Value = "INR",
            UpdatedAt = seededAt
        });

        // Units of measure take Ids 1 to 8, so any other seeded or inserted units must avoid those
        // keys.
        modelBuilder.Entity<POS.Shared.Entities.ProductUom>().HasData(
            new POS.Shared.Entities.ProductUom { Id = 1, Name = "Piece", Code = "Pc", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt },
            new POS.Shared.Entities.ProductUom { Id = 2, Name = "Kilogram", Code = "Kg", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt },
            new POS.Shared.Entities.ProductUom { Id = 3, Name = "Gram", Code = "g", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt },
            new POS.Shared.Entities.ProductUom { Id = 4, Name = "Litre", Code = "L", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt },
            new POS.Shared.Entities.ProductUom { Id = 5, Name = "Millilitre", Code = "ml", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt },
            new POS.Shared.Entities.ProductUom { Id = 6, Name = "Box", Code = "Box", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt },
            new POS.Shared.Entities.ProductUom { Id = 7, Name = "Packet", Code = "Pkt", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt },
            new POS.Shared.Entities.ProductUom { Id = 8, Name = "Tray", Code = "Tray", IsActive = true, CreatedAt = seededAt, UpdatedAt = seededAt });
    }
}
