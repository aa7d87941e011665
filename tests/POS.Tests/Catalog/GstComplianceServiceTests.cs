/*
 * Tests GSTR-2B import matching and GST return-period transitions on the GST compliance service,
 * using fake compliance and invoice repositories. Each test builds a new service through Service.
 * The test user's display name later appears as the locker of a filed period, and its tenant can
 * be set to null. CallsTo reads back the batch and the period the service handed to the
 * repository, so the test can inspect them.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Catalog;

public class GstComplianceServiceTests
{
    private readonly Fake<IGstComplianceRepository> _repository = Fake<IGstComplianceRepository>.Create();
    private readonly Fake<IInvoiceRepository> _invoices = Fake<IInvoiceRepository>.Create();
    private readonly TestWork _work = new();

    /// <summary>
    /// The tenant defaults to 1. Passing null makes the user tenantless, and GetPeriodsAsync must
    /// then refuse it.
    /// </summary>
    private GstComplianceService Service(int? tenant = 1) =>
        new(_repository.Object, _invoices.Object, new TestUser { ClientTenantId = tenant, DisplayName = "Accountant" }, _work.UnitOfWork.Object);

    [Fact]
    public async Task Gstr2bLinesAreMatchedToReceiptsWithinOneRupee()
    {
        // The receipt has a tax total of 100.40 on a taxable base of 600 + 400 = 1000. Portal line
        // INV-1 (tax 101.20) is within one rupee of it and matches. INV-2 (tax 120) is 19.60 away
        // and counts as a difference.
        var receipt = new GoodsReceiptNote { Id = 20, TaxTotal = 100.40m, Lines = [new() { TaxableAmount = 600m }, new() { TaxableAmount = 400m }] };
        // Only upper-case INV-1 and INV-2 find the receipt. The import sends "inv-1", so it
        // matches only if the service upper-cases invoice numbers first. INV-3 gets null and is
        // counted as missing.
        _repository.On["MatchGrnAsync"] = args => (string)args[2]! == "INV-1" || (string)args[2]! == "INV-2" ? receipt : null;
        var sha = new string('A', 64);

        var result = await Service().ImportGstr2bAsync(new Gstr2bImportDto
        {
            ReturnPeriod = "04/2026", SourceFileName = "/tmp/portal.json", SourceSha256 = sha,
            Lines =
            [
                new() { SupplierGstin = " 29abcde1234f1z5 ", SupplierInvoiceNumber = "inv-1", TaxableAmount = 1000.50m, TaxAmount = 101.20m },
                new() { SupplierGstin = "29ABCDE1234F1Z5", SupplierInvoiceNumber = "INV-2", TaxableAmount = 1000m, TaxAmount = 120m },
                new() { SupplierGstin = "29ABCDE1234F1Z5", SupplierInvoiceNumber = "INV-3", TaxableAmount = 50m, TaxAmount = 9m }
            ]
        });

        Assert.Equal((false, 1, 1, 1), (result.WasAlreadyImported, result.MatchedCount, result.DifferenceCount, result.MissingCount));
        var batch = (GstReconciliationBatch)_repository.CallsTo("AddBatchAsync").Single()[0]!;
        // The period loses its slash and the hash is lower-cased. The path is cut to its file
        // name. Portal ITC is 101.20 + 120 + 9 = 230.20, and only the matched line's 101.20 counts
        // as matched ITC.
        Assert.Equal(("042026", sha.ToLowerInvariant(), "portal.json", 230.20m, 101.20m), (batch.ReturnPeriod, batch.SourceSha256, batch.SourceFileName, batch.PortalItcAmount, batch.MatchedItcAmount));
        Assert.Equal(new[] { ("29ABCDE1234F1Z5", "INV-1", "Matched", "Resolved"), ("29ABCDE1234F1Z5", "INV-2", "Difference", "Open"), ("29ABCDE1234F1Z5", "INV-3", "Missing", "Open") },
            batch.Lines.Select(x => (x.SupplierGstin, x.SupplierInvoiceNumber, x.MatchStatus, x.ResolutionStatus)));

        // Once a batch with this hash exists, a re-import reports WasAlreadyImported. A period
        // written as "4/26" is refused outright.
        _repository.On["GetBatchByHashAsync"] = _ => batch;
        Assert.True((await Service().ImportGstr2bAsync(new Gstr2bImportDto { ReturnPeriod = "042026", SourceSha256 = sha, Lines = [new()] })).WasAlreadyImported);
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().ImportGstr2bAsync(new Gstr2bImportDto { ReturnPeriod = "4/26", SourceSha256 = sha, Lines = [new()] }));
    }

    [Fact]
    public async Task FilingNeedsReferencesAndAFiledPeriodCannotBeReopened()
    {
        // A Filed status without a filing reference and an acknowledgement number must fail. The
        // padded return type is expected back trimmed.
        var request = new GstPeriodTransitionDto { ReturnType = " GSTR3B ", FromDate = new DateTime(2026, 4, 1), ToDate = new DateTime(2026, 4, 30), Status = "Filed" };
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().TransitionPeriodAsync(request));

        request.FilingReference = "ARN1";
        request.AcknowledgementNumber = "ACK1";
        var filed = await Service().TransitionPeriodAsync(request);
        var period = (GstCompliancePeriod)_repository.CallsTo("AddPeriodAsync").Single()[0]!;
        Assert.Equal(("Filed", "GSTR3B", "Accountant"), (filed.Status, period.ReturnType, filed.LockedBy));
        Assert.NotNull(filed.FiledAt);

        // With the filed period returned by the lookup, moving it back to Open must fail.
        _repository.On["GetPeriodAsync"] = _ => period;
        request.Status = "Open";
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().TransitionPeriodAsync(request));
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service(tenant: null).GetPeriodsAsync());
    }
}
