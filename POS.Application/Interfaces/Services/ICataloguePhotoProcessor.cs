/*
 * Turns base64 photo content into a catalogue photo DTO, synchronously.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ICataloguePhotoProcessor
{
    CataloguePhotoDto Normalize(string contentBase64);
}
