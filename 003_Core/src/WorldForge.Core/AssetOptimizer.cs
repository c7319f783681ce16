using SkiaSharp;

namespace WorldForge.Core;

/// <summary>Generates bounded mobile WebP variants without mutating the original asset.</summary>
public static class AssetOptimizer
{
    static readonly HashSet<string> RasterExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".webp" };

    public static async Task<AssetOptimizationResult> GenerateMobileVariantAsync(string projectRoot, AssetRecord asset, int maxDimension = 1280, int quality = 82, CancellationToken cancellationToken = default)
    {
        // Out-of-range arguments are clamped, not rejected: maxDimension 100 becomes 256, quality
        // 10 becomes 40.
        maxDimension = Math.Clamp(maxDimension, 256, 4096);
        quality = Math.Clamp(quality, 40, 100);
        string source = SafePaths.ResolveWithin(projectRoot, asset.RelativePath);
        if (!File.Exists(source)) throw new FileNotFoundException("The project asset is missing.", source);
        long originalBytes = new FileInfo(source).Length;
        // Unsupported types return a failed result instead of throwing, so callers can report it.
        if (!RasterExtensions.Contains(Path.GetExtension(source))) return new(false, false, "Only PNG, JPEG and WebP images can be transcoded safely.", null, originalBytes, 0);

        cancellationToken.ThrowIfCancellationRequested();
        using FileStream input = File.OpenRead(source);
        using SKBitmap bitmap = SKBitmap.Decode(input) ?? throw new InvalidDataException("The image decoder rejected this asset.");
        // Capped at 1, so images are only shrunk, never enlarged. Example: 4000×2000 with max 1280
        // gives scale 0.32 and 1280×640.
        double scale = Math.Min(1, maxDimension / (double)Math.Max(bitmap.Width, bitmap.Height));
        // Keeps very thin images at least 1 pixel on each side after rounding.
        int width = Math.Max(1, (int)Math.Round(bitmap.Width * scale)), height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
        using SKBitmap resized = bitmap.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? throw new InvalidOperationException("Image resizing failed.");
        using SKImage image = SKImage.FromBitmap(resized);
        using SKData encoded = image.Encode(SKEncodedImageFormat.Webp, quality) ?? throw new InvalidOperationException("WebP encoding failed.");
        string relative = $"assets/optimized/{asset.Sha256[..Math.Min(12, asset.Sha256.Length)]}-{SafePaths.SanitizeFileName(asset.Name)}-mobile.webp".Replace('\\', '/');
        string destination = SafePaths.ResolveWithin(projectRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Encodes to a unique temp file and then replaces the destination, so the variant is never
        // left half-written.
        string temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        await using (FileStream output = File.Create(temp)) encoded.SaveTo(output);
        File.Move(temp, destination, true);
        var variant = new AssetVariantRecord { Profile = "mobile", RelativePath = relative, MediaType = "image/webp", Sha256 = await Hashing.Sha256Async(destination, cancellationToken), ByteLength = new FileInfo(destination).Length, Width = width, Height = height };
        // An asset keeps only one mobile variant; regenerating replaces the old record.
        asset.Variants.RemoveAll(x => x.Profile.Equals("mobile", StringComparison.OrdinalIgnoreCase));
        asset.Variants.Add(variant);
        return new(true, true, $"Generated {width}×{height} WebP mobile variant.", variant, originalBytes, variant.ByteLength);
    }
}
