using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core.Platform;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.List
{
    /// <summary>
    /// Loads a child's profile image for the avatar. The download and decode are
    /// delegated to the shared remote-image loader. On failure, callers fall back to a placeholder.
    /// </summary>
    public static class ChildPhotos
    {
        const int DecodeWidth = 72;

        /// <summary>
        /// Only URLs accepted by the shared remote-image allow-list are fetched.
        /// This delegates to that loader, so the allow-list is defined in one place.
        /// </summary>
        public static bool IsAllowed(string url) => RemoteImages.IsAllowed(url);

        /// <summary>Fetch the child's image as an Avalonia Bitmap, decoded at the
        /// avatar width. The caller shows the letter placeholder on failure.</summary>
        public static Task<Bitmap?> LoadAsync(string url)
            => RemoteImages.LoadAsync(url, DecodeWidth);

        /// <summary>Design-time portrait: a pastel disc with a tinted silhouette,
        /// picked by seed and rasterized with SkiaSharp. It uses no network.
        /// Returns null if rendering fails.</summary>
        public static Bitmap? DesignPortrait(int seed)
        {
            try
            {
                var discs = new SKColor[] {
                    new(184, 229, 227), new(245, 217, 168), new(214, 200, 242), new(242, 196, 206) };
                var ink = new SKColor[] {
                    new(63, 134, 134), new(154, 99, 0), new(108, 77, 194), new(176, 64, 90) };
                // Both palettes have four entries, so one seed picks a matching disc and tint. A
                // negative seed gives a negative remainder, the index throws, and the catch
                // returns null.
                SKColor disc = discs[seed % discs.Length], tint = ink[seed % ink.Length];
                using var bmp = new SKBitmap(96, 96);
                // The canvas is disposed at the end of this block, before the bitmap is
                // snapshotted into an image, so all drawing is finished by then.
                using (var canvas = new SKCanvas(bmp))
                {
                    canvas.Clear(disc);
                    using var paint = new SKPaint { Color = tint.WithAlpha(200), IsAntialias = true };
                    // Coordinates are fractions of the 96-pixel side. For example, 48 = 0.5 × 96
                    // and 38.4 = 0.4 × 96.
                    canvas.DrawCircle(48, 38.4f, 18.24f, paint);             // head
                    // The oval's bottom is at 113.28, past the 96-pixel edge, so the shoulders are
                    // clipped there.
                    canvas.DrawOval(new SKRect(17.28f, 63.36f, 78.72f, 113.28f), paint); // shoulders
                }
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                // The PNG bytes are copied into a stream because the Avalonia Bitmap here is built
                // from a stream, not from a Skia bitmap.
                using var ms = new System.IO.MemoryStream(data.ToArray());
                return new Bitmap(ms);
            }
            catch
            {
                return null;
            }
        }
    }
}
