/*
 * Runs real images through the two photo pipelines. Catalogue photos are shrunk to a small
 * thumbnail and can later be rechecked by ValidateStored. Custom-order attachments are checked
 * against their declared hash and size before being shrunk to WebP. Test images are drawn and
 * encoded with SkiaSharp, and the assertions compare decoded header dimensions with the returned
 * size and SHA-256 fields.
 */
using System.Security.Cryptography;
using POS.Infrastructure;
using POS.Shared.Dtos;
using SkiaSharp;

namespace POS.Tests.Infrastructure;

public class PhotoProcessingTests
{
    /// <summary>
    /// Draws a two-colour picture so the encoder has real content, then returns it encoded as PNG.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.SteelBlue);
            using var paint = new SKPaint { Color = SKColors.Orange };
            canvas.DrawRect(0, 0, width / 2f, height / 2f, paint);
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// The codec is used only to read the image header, which is enough to get the width and
    /// height.
    /// </summary>
    private static SKImageInfo Decode(string base64)
    {
        using var codec = SKCodec.Create(SKData.CreateCopy(Convert.FromBase64String(base64)));
        return codec.Info;
    }

    [Fact]
    public void Catalogue_photo_becomes_a_small_jpeg_thumbnail_that_passes_stored_validation()
    {
        var photo = new CataloguePhotoProcessor().Normalize(Convert.ToBase64String(Png(800, 400)));
        var info = Decode(photo.ContentBase64);
        // An 800 by 400 source shrinks to 160 by 80, keeping the 2:1 ratio.
        Assert.Equal((160, 80), (info.Width, info.Height));
        var bytes = Convert.FromBase64String(photo.ContentBase64);
        Assert.Equal(bytes.Length, photo.SizeBytes);
        // The catalogue hash is expected as uppercase hex, as Convert.ToHexString produces it.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), photo.Sha256);
        CataloguePhotoProcessor.ValidateStored(photo.ContentBase64, photo.Sha256, photo.SizeBytes);
        // A stored photo that did not come from Normalize (a PNG here) is refused.
        var png = Png(100, 100);
        // Hash and size match the PNG exactly, so this refusal depends on the content format
        // alone.
        Assert.Throws<InvalidOperationException>(() => CataloguePhotoProcessor.ValidateStored(
            Convert.ToBase64String(png), Convert.ToHexString(SHA256.HashData(png)), png.Length));
    }

    [Fact]
    public void Catalogue_photo_refuses_oversized_and_non_image_content()
    {
        var processor = new CataloguePhotoProcessor();
        // 4,194,308 characters is a multiple of four, so this is well-formed base64 that decodes
        // to 3,145,731 bytes.
        Assert.Throws<InvalidOperationException>(() => processor.Normalize(new string('A', 4_194_308)));
        Assert.Throws<InvalidOperationException>(() => processor.Normalize("not base64!"));
        Assert.Throws<InvalidOperationException>(() => processor.Normalize(Convert.ToBase64String("plain text, not an image"u8.ToArray())));
    }

    [Fact]
    public void Custom_order_photo_is_checked_against_its_declared_hash_then_shrunk_to_webp()
    {
        var source = Png(3200, 1600);
        var input = new CustomOrderAttachmentInput("Reference", "tenant/key", "cake.png", "image/png",
            Convert.ToHexString(SHA256.HashData(source)), source.Length, Convert.ToBase64String(source));
        var optimized = CustomOrderImages.Optimize(input);
        // The file name and content type switch to WebP, and the storage key comes back empty.
        Assert.Equal(("cake.webp", "image/webp", ""), (optimized.FileName, optimized.ContentType, optimized.StorageKey));
        var info = Decode(optimized.ContentBase64);
        // A 3200 by 1600 source halves to 1600 by 800.
        Assert.Equal((1600, 800), (info.Width, info.Height));
        var bytes = Convert.FromBase64String(optimized.ContentBase64);
        Assert.Equal(bytes.Length, optimized.SizeBytes);
        // Unlike the catalogue photo, this hash is expected in lowercase hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), optimized.Sha256);
        // A wrong declared hash or a size that is one byte too large must each be refused.
        Assert.Throws<InvalidOperationException>(() => CustomOrderImages.Optimize(input with { Sha256 = new string('0', 64) }));
        Assert.Throws<InvalidOperationException>(() => CustomOrderImages.Optimize(input with { SizeBytes = source.Length + 1 }));
    }
}
