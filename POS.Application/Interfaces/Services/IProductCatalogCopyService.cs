/*
 * One request DTO drives both the preview and the actual copy, so a caller can preview exactly
 * what it will copy.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IProductCatalogCopyService
{
    Task<ProductCatalogCopyPreviewDto> PreviewAsync(ProductCatalogCopyRequestDto request, CancellationToken cancellationToken = default);
    Task<ProductCatalogCopyResultDto> CopyAsync(ProductCatalogCopyRequestDto request, CancellationToken cancellationToken = default);
}
