// Stands in for NAPS2.Sdk, which is not served here: pictures are turned and scaled by SkiaSharp.
using SkiaSharp;

namespace NAPS2.Images.Transforms;

/// <summary>A change to a picture, applied when it is rendered.</summary>
public abstract class Transform
{
    /// <summary>A new picture; the given one is left as it is.</summary>
    internal abstract SkiaImage Perform(SkiaImage image);
}

/// <summary>
/// Turns a picture clockwise about its middle. A quarter or three quarters swap its width and
/// height; any other turn keeps its size, and the corners it uncovers are white like paper.
/// </summary>
public class RotationTransform(double angle) : Transform
{
    internal override SkiaImage Perform(SkiaImage image)
    {
        double turn = (angle % 360 + 360) % 360;
        bool sideways = turn is 90 or 270;
        int width = sideways ? image.Height : image.Width;
        int height = sideways ? image.Width : image.Height;
        SKBitmap bitmap = new(SkiaImage.Layout(width, height));
        using (SKCanvas canvas = new(bitmap))
        using (SKImage source = SKImage.FromBitmap(image.Bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.Translate(width / 2f, height / 2f);
            canvas.RotateDegrees((float)turn);
            canvas.Translate(-image.Width / 2f, -image.Height / 2f);
            // Whole quarters land every pixel on a pixel and are copied exactly.
            canvas.DrawImage(source, 0, 0, new SKSamplingOptions(turn % 90 is 0 ? SKFilterMode.Nearest : SKFilterMode.Linear));
        }
        return sideways
            ? new(bitmap, image.VerticalResolution, image.HorizontalResolution)
            : new(bitmap, image.HorizontalResolution, image.VerticalResolution);
    }
}

/// <summary>Scales a picture's pixels; its resolution is left as it is.</summary>
public class ScaleTransform(double scale) : Transform
{
    internal override SkiaImage Perform(SkiaImage image)
    {
        SKImageInfo size = SkiaImage.Layout(
            Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
        SKBitmap bitmap = image.Bitmap.Resize(size, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            ?? throw new InvalidOperationException($"the picture cannot be scaled to {size.Width}x{size.Height}");
        return new(bitmap, image.HorizontalResolution, image.VerticalResolution);
    }
}

/// <summary>Sets a picture's resolution, both ways, without touching its pixels.</summary>
public class ResolutionTransform(float dpi) : Transform
{
    internal override SkiaImage Perform(SkiaImage image)
    {
        SkiaImage copy = (SkiaImage)image.Clone();
        copy.SetResolution(dpi, dpi);
        return copy;
    }
}
