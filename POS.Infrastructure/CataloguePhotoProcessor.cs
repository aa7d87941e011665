/*
 * Turns a base64 photo upload into a small JPEG thumbnail and checks stored thumbnails again
 * later. Normalize checks the size and format limits, decodes the photo, turns it upright
 * according to its encoded origin and scales it to fit 160 pixels. It then re-encodes the result
 * and returns the body, its SHA-256 hex hash and its byte length. ValidateStored takes that same
 * triple and decodes every pixel to confirm it is still a valid thumbnail.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using SkiaSharp;
using System.Security.Cryptography;

namespace POS.Infrastructure;

/// <summary>Produces deterministic catalogue thumbnails without retaining EXIF data or original Image parsers.</summary>
public sealed class CataloguePhotoProcessor : ICataloguePhotoProcessor
{
    public CataloguePhotoDto Normalize(string contentBase64)
    {
        // 4,194,304 base64 characters decode to at most 3,145,728 bytes, so oversized uploads are
        // rejected before any decoding allocates memory.
        if (contentBase64.Length > 4_194_304)
            throw new InvalidOperationException("Choose a JPG, PNG or WebP photo below 3 MB.");
        byte[] source;
        try { source = Convert.FromBase64String(contentBase64); }
        catch (FormatException) { throw new InvalidOperationException("The photo is not valid image data."); }
        if (source.Length > 3_145_728) throw new InvalidOperationException("Choose a photo below 3 MB.");

        using var data = SKData.CreateCopy(source);
        // SKCodec.Create returns null when no decoder recognises the bytes.
        using var codec = SKCodec.Create(data) ?? throw new InvalidOperationException("The photo could not be decoded.");
        // A frame count above one excludes animations. The width is cast to long so that a huge
        // image such as 50,000 by 50,000 cannot overflow int before the 12,000,000 pixel cap is
        // compared.
        if (codec.EncodedFormat is not (SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png or SKEncodedImageFormat.Webp)
            || codec.FrameCount > 1 || codec.Info.Width <= 0 || codec.Info.Height <= 0
            || (long)codec.Info.Width * codec.Info.Height > 12_000_000)
            throw new InvalidOperationException("Use a still JPG, PNG or WebP photo of up to 12 megapixels.");

        using var decoded = SKBitmap.Decode(codec) ?? throw new InvalidOperationException("The photo is damaged.");
        // These four origins store the image turned a quarter-turn, so the upright width and
        // height are the decoded height and width.
        var rotated = codec.EncodedOrigin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var width = rotated ? decoded.Height : decoded.Width;
        var height = rotated ? decoded.Width : decoded.Height;
        // Fits the longer upright side to 160 and never enlarges. A 4000 by 3000 photo gets a
        // scale of 0.04 and becomes a 160 by 120 thumbnail; a 100 by 80 photo keeps scale 1.
        var scale = Math.Min(1f, 160f / Math.Max(width, height));
        // Math.Max keeps thin images at one pixel or more. With 10000 by 10 the height becomes
        // 0.16, which truncates to 0 and is raised to 1.
        using var thumbnail = new SKBitmap(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)), false);
        using (var canvas = new SKCanvas(thumbnail))
        {
            // Transparent PNG areas would otherwise have no defined colour once saved as JPEG,
            // which has no alpha.
            canvas.Clear(SKColors.White);
            // The scale is applied first, so the origin transforms below work in the unscaled
            // upright width and height.
            canvas.Scale(scale);
            // Each case maps the stored pixels onto the upright frame. The default top-left origin
            // needs no transform.
            switch (codec.EncodedOrigin)
            {
                case SKEncodedOrigin.TopRight: canvas.Translate(width, 0); canvas.Scale(-1, 1); break;
                case SKEncodedOrigin.BottomRight: canvas.Translate(width, height); canvas.RotateDegrees(180); break;
                case SKEncodedOrigin.BottomLeft: canvas.Translate(0, height); canvas.Scale(1, -1); break;
                case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
                case SKEncodedOrigin.RightTop: canvas.Translate(width, 0); canvas.RotateDegrees(90); break;
                case SKEncodedOrigin.RightBottom: canvas.Translate(width, height); canvas.RotateDegrees(90); canvas.Scale(-1, 1); break;
                case SKEncodedOrigin.LeftBottom: canvas.Translate(0, height); canvas.RotateDegrees(-90); break;
            }
            using var image = SKImage.FromBitmap(decoded);
            canvas.DrawImage(image, new SKRect(0, 0, decoded.Width, decoded.Height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }

        using var snapshot = SKImage.FromBitmap(thumbnail);
        using var encoded = snapshot.Encode(SKEncodedImageFormat.Jpeg, 82);
        var bytes = encoded.ToArray();
        // Quality 82 usually fits, but a thumbnail over 32,768 bytes is refused rather than
        // stored.
        if (bytes.Length > 32_768)
            throw new InvalidOperationException("The photo is too detailed. Choose a simpler photo.");
        // The hash and length describe the encoded JPEG bytes, not the base64 text.
        return new CataloguePhotoDto(Convert.ToBase64String(bytes), Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
    }

    /// <summary>Stateless cloud receipt validation: decode the stored thumbnail and bound its complete image information.</summary>
    public static void ValidateStored(string? body, string? hash, int? size)
    {
        CataloguePhotoDto.Validate(body, hash, size);
        // A null body has already passed the shared DTO check, so no image is left to decode.
        if (body is null) return;
        var bytes = Convert.FromBase64String(body);
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ?? throw new InvalidOperationException("Stored catalogue photo cannot be decoded.");
        // Only single-frame JPEGs of 1 to 160 pixels per side pass, which matches what Normalize
        // produces.
        if (codec.EncodedFormat is not SKEncodedImageFormat.Jpeg || codec.Info.Width is < 1 or > 160
            || codec.Info.Height is < 1 or > 160 || codec.FrameCount > 1)
            throw new InvalidOperationException("Stored catalogue photo is not a supported thumbnail.");
        using var decoded = new SKBitmap(codec.Info);
        // Decoding every pixel catches truncated or corrupt data that the header checks alone
        // would accept.
        if (codec.GetPixels(decoded.Info, decoded.GetPixels()) != SKCodecResult.Success)
            throw new InvalidOperationException("Stored catalogue photo is damaged.");
    }
}
