/*
 * Adds commercial profile columns to Customers: nullable text fields for codes, contact details,
 * billing and shipping addresses, bank details, UPI and notes. It also adds two non-null credit
 * columns and an index on tenant plus customer code. Down removes the index, then every column
 * listed in Columns.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801143000_AddGstBillingCustomerCommercialProfile")]
public sealed class AddGstBillingCustomerCommercialProfile : Migration
{
    /// <summary>
    /// Down drops exactly these names, so this list must stay in step with the columns that Up
    /// adds.
    /// </summary>
    private static readonly string[] Columns = new[]{
        "CustomerCode", "CustomerType", "ContactPerson", "AlternatePhoneNumber", "Pan", "GstRegistrationType",
        "BillingAddressLine2", "BillingCity", "BillingState", "BillingPostalCode", "BillingCountry",
        "ShippingAddress", "ShippingCity", "ShippingState", "ShippingPostalCode", "ShippingCountry",
        "BankAccountHolderName", "BankName", "BankBranch", "BankAccountNumber", "BankAccountType",
        "BankIfscCode", "UpiId", "Notes", "CreditDays", "CreditLimit" };

    /// <summary>
    /// Adds a nullable nvarchar column to Customers. The length is written both into the SQL type
    /// and into maxLength, for example nvarchar(40) for CustomerCode.
    /// </summary>
    private static void AddText(MigrationBuilder builder, string name, int length) =>
        builder.AddColumn<string>(name, "Customers", $"nvarchar({length})", maxLength: length, nullable: true);

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        AddText(migrationBuilder, "CustomerCode", 40);
        AddText(migrationBuilder, "CustomerType", 30);
        AddText(migrationBuilder, "ContactPerson", 120);
        AddText(migrationBuilder, "AlternatePhoneNumber", 20);
        AddText(migrationBuilder, "Pan", 10);
        AddText(migrationBuilder, "GstRegistrationType", 30);
        AddText(migrationBuilder, "BillingAddressLine2", 250);
        AddText(migrationBuilder, "BillingCity", 80);
        AddText(migrationBuilder, "BillingState", 80);
        AddText(migrationBuilder, "BillingPostalCode", 12);
        AddText(migrationBuilder, "BillingCountry", 80);
        AddText(migrationBuilder, "ShippingAddress", 500);
        AddText(migrationBuilder, "ShippingCity", 80);
        AddText(migrationBuilder, "ShippingState", 80);
        AddText(migrationBuilder, "ShippingPostalCode", 12);
        AddText(migrationBuilder, "ShippingCountry", 80);
        AddText(migrationBuilder, "BankAccountHolderName", 120);
        AddText(migrationBuilder, "BankName", 120);
        AddText(migrationBuilder, "BankBranch", 120);
        AddText(migrationBuilder, "BankAccountNumber", 40);
        AddText(migrationBuilder, "BankAccountType", 30);
        AddText(migrationBuilder, "BankIfscCode", 20);
        AddText(migrationBuilder, "UpiId", 120);
        AddText(migrationBuilder, "Notes", 1000);
        // The column is NOT NULL, so a default of 0 is needed to fill rows that already exist;
        // CreditLimit below follows the same rule.
        migrationBuilder.AddColumn<int>("CreditDays", "Customers", "int", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<decimal>("CreditLimit", "Customers", "decimal(18,2)", nullable: false, defaultValue: 0m);
        // The index is not unique, so two customers of the same tenant may share a CustomerCode,
        // and null codes are allowed.
        migrationBuilder.CreateIndex("IX_Customers_ClientTenantId_CustomerCode", "Customers", new[] { "ClientTenantId", "CustomerCode" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first because it includes CustomerCode, which cannot be dropped
        // while the index exists.
        migrationBuilder.DropIndex("IX_Customers_ClientTenantId_CustomerCode", "Customers");
        foreach (var column in Columns) migrationBuilder.DropColumn(column, "Customers");
    }
}
