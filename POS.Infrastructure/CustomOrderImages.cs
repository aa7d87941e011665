/*
 * Checks an uploaded reference photo against its declared size and SHA-256 hash, then decodes it
 * with SkiaSharp. It applies the encoded orientation, shrinks the image so its longer side is at
 * most 1600 pixels, and re-encodes it as WebP at quality 82. The result is a copy of the input
 * record with new content, file name, content type, size and lowercase hash, and an emptied
 * storage key. Any rejected input throws InvalidOperationException with a message meant for the
 * user.
 */
using System.Security.Cryptography;
using SkiaSharp;

namespace POS.Infrastructure;

public static class CustomOrderImages
{
    public const int MaxSide = 1600; public const int Quality = 82;
    public static POS.Shared.Dtos.CustomOrderAttachmentInput Optimize(POS.Shared.Dtos.CustomOrderAttachmentInput file)
    {
        // The base64 text limit of 12 MiB sits above 8 MiB of raw bytes because base64 grows data
        // by about a third, and it is checked before any decoding.
        if (file.SizeBytes <= 0 || file.SizeBytes > 8 * 1048576L || file.ContentBase64.Length > 12 * 1048576) throw new InvalidOperationException("Each reference photo must be below 8 MB.");
        byte[] source; try { source = Convert.FromBase64String(file.ContentBase64); } catch (FormatException) { throw new InvalidOperationException("Invalid reference photo."); }
        // The hex digest is compared ignoring case, so either upper or lower case declared hashes
        // pass.
        if (source.Length != file.SizeBytes || !Convert.ToHexString(SHA256.HashData(source)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Reference photo checksum does not match.");
        using SKData data = SKData.CreateCopy(source); using SKCodec codec = SKCodec.Create(data) ?? throw new InvalidOperationException("The reference photo could not be decoded.");
        // The pixel count is multiplied as long so large dimensions cannot overflow int, and a
        // frame count above one rejects animated images.
        if (codec.EncodedFormat is not (SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png or SKEncodedImageFormat.Webp) || (long)codec.Info.Width * codec.Info.Height > 24_000_000 || codec.FrameCount > 1) throw new InvalidOperationException("Use a still JPG, PNG or WebP photo of up to 24 megapixels.");
        using SKBitmap decoded = SKBitmap.Decode(codec) ?? throw new InvalidOperationException("The reference photo is damaged.");
        bool rotated = codec.EncodedOrigin is SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom or SKEncodedOrigin.LeftTop;
        // Width and height are the displayed size after rotation; for example, a 4000x3000 image
        // gives scale min(1, 1600/4000) = 0.4 and a 1600x1200 output, while smaller images keep
        // scale 1.
        int width = rotated ? decoded.Height : decoded.Width, height = rotated ? decoded.Width : decoded.Height; float scale = MathF.Min(1, MaxSide / (float)Math.Max(width, height));
        using SKBitmap resized = new((int)(width * scale) is { } w && w > 0 ? w : 1, (int)(height * scale) is { } h && h > 0 ? h : 1, false); using (SKCanvas canvas = new(resized)) { canvas.Clear(SKColors.White); canvas.Scale(scale);
            // Each case maps the stored pixels onto the displayed orientation, and TopLeft or any
            // unlisted origin draws the bitmap unchanged.
            switch (codec.EncodedOrigin) {
                case SKEncodedOrigin.TopRight: canvas.Translate(width, 0); canvas.Scale(-1, 1); break;
                case SKEncodedOrigin.BottomRight: canvas.Translate(width, height); canvas.RotateDegrees(180); break; case SKEncodedOrigin.BottomLeft: canvas.Translate(0, height); canvas.Scale(1, -1); break;
                case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break; case SKEncodedOrigin.RightTop: canvas.Translate(width, 0); canvas.RotateDegrees(90); break;
                case SKEncodedOrigin.RightBottom: canvas.Translate(width, height); canvas.RotateDegrees(90); canvas.Scale(-1, 1); break; case SKEncodedOrigin.LeftBottom: canvas.Translate(0, height); canvas.RotateDegrees(-90); break;
            } using SKImage img = SKImage.FromBitmap(decoded); canvas.DrawImage(img, new SKRect(0, 0, decoded.Width, decoded.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)); }
        using SKImage image = SKImage.FromBitmap(resized); using SKData encoded = image.Encode(SKEncodedImageFormat.Webp, Quality); byte[] bytes = encoded.ToArray();
        // StorageKey is cleared, and the extension is replaced with .webp.
        return file with { StorageKey = "", FileName = Path.GetFileNameWithoutExtension(file.FileName) + ".webp", ContentType = "image/webp", ContentBase64 = Convert.ToBase64String(bytes), SizeBytes = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
    }
}
