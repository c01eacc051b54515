// Stands in for NAPS2.Sdk, which is not served here: its pictures are held, decoded and encoded by
// SkiaSharp, and the resolution a JPEG carries in its JFIF header is read and written here.
using System.Collections.Immutable;
using NAPS2.Images.Transforms;
using SkiaSharp;

namespace NAPS2.Images;

/// <summary>Reads pictures from files and streams.</summary>
public abstract class ImageContext
{
    public abstract IMemoryImage Load(Stream stream);

    public IMemoryImage Load(string path)
    {
        using FileStream file = File.OpenRead(path);
        return Load(file);
    }
}

/// <summary>A decoded picture, with the resolution it was scanned at.</summary>
public interface IMemoryImage : IDisposable
{
    int Width { get; }
    int Height { get; }
    float HorizontalResolution { get; }
    float VerticalResolution { get; }
    void SetResolution(float x, float y);

    /// <summary>The pixels to read or write; they stay where they are until the lock is disposed.</summary>
    ImageLockState Lock(LockMode mode, out BitwiseImageData data);

    IMemoryImage Clone();

    /// <summary>A new picture; this one stays usable and is disposed by its owner.</summary>
    IMemoryImage PerformTransform(Transform transform);

    void Save(Stream stream, ImageFileFormat format, ImageSaveOptions? options = null);
}

public enum LockMode { ReadOnly, ReadWrite }

/// <summary>Where a locked picture's pixels are and how their bytes are laid out.</summary>
public struct BitwiseImageData
{
    public nint safePtr;
    public int stride;
    public int w;
    public int h;
    public int bitsPerPixel;
    public int bytesPerPixel;
    public int rOff;
    public int gOff;
    public int bOff;
    public int aOff;
    public bool invertY;
    public bool invertColorSpace;
}

/// <summary>Ends a lock. A SkiaSharp bitmap keeps its pixels in place while it lives, so there is nothing to release.</summary>
public sealed class ImageLockState : IDisposable
{
    public void Dispose() { }
}

public enum ImageFileFormat { Unknown, Jpeg, Png }

public class ImageSaveOptions
{
    /// <summary>The JPEG quality; -1 for the default of 75.</summary>
    public int Quality { get; set; } = -1;
}

/// <summary>The folder a scanning context keeps its pictures in.</summary>
public class FileStorageManager(string folder)
{
    public string Folder { get; } = folder;
}

public sealed record ImageMetadata
{
    /// <summary>The JPEG quality the picture is saved at; -1 for the default.</summary>
    public int Quality { get; init; } = -1;
}

/// <summary>
/// A picture as it was read or scanned, with the transforms still to be applied to it; nothing is
/// drawn until it is rendered or saved.
/// </summary>
public sealed class ProcessedImage : IDisposable
{
    private readonly ImageContext _images;
    /// <summary>The file's bytes, when the picture was read from a file.</summary>
    private readonly byte[]? _file;
    /// <summary>The picture itself, when it came from a scanner.</summary>
    private IMemoryImage? _image;
    private readonly ImmutableList<Transform> _transforms;
    private bool _disposed;

    internal ProcessedImage(ImageContext images, byte[]? file, IMemoryImage? image,
        ImmutableList<Transform> transforms, ImageMetadata metadata)
    {
        _images = images;
        _file = file;
        _image = image;
        _transforms = transforms;
        Metadata = metadata;
    }

    public ImageMetadata Metadata { get; }

    /// <summary>A new picture with every transform applied, disposed by the caller.</summary>
    public IMemoryImage Render()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IMemoryImage image = _image?.Clone() ?? _images.Load(new MemoryStream(_file!));
        foreach (Transform transform in _transforms)
        {
            using IMemoryImage before = image;
            image = before.PerformTransform(transform);
        }
        return image;
    }

    public ProcessedImage WithTransform(Transform transform, bool disposeSelf) =>
        Derive(_transforms.Add(transform), Metadata, disposeSelf);

    public ProcessedImage WithMetadata(ImageMetadata metadata, bool disposeSelf) =>
        Derive(_transforms, metadata, disposeSelf);

    /// <summary>
    /// Saves the picture. A JPEG file saved untouched at the default quality is written as it was
    /// read, so it loses nothing.
    /// </summary>
    public void Save(Stream stream, ImageFileFormat format, ImageSaveOptions? options = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (format is ImageFileFormat.Jpeg && (options?.Quality ?? -1) == -1 && _transforms.IsEmpty
            && _file is not null && Jfif.IsJpeg(_file))
        {
            stream.Write(_file);
            return;
        }
        using IMemoryImage image = Render();
        image.Save(stream, format, options);
    }

    public void Dispose()
    {
        _disposed = true;
        _image?.Dispose();
        _image = null;
    }

    /// <summary>The bytes of a file are shared, a picture is handed on or copied.</summary>
    private ProcessedImage Derive(ImmutableList<Transform> transforms, ImageMetadata metadata, bool disposeSelf)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IMemoryImage? image = disposeSelf ? _image : _image?.Clone();
        if (disposeSelf)
        {
            _image = null;
            Dispose();
        }
        return new(_images, _file, image, transforms, metadata);
    }
}

/// <summary>A picture in a SkiaSharp bitmap, four bytes a pixel in the order red, green, blue, alpha.</summary>
internal sealed class SkiaImage(SKBitmap bitmap, float horizontalResolution, float verticalResolution) : IMemoryImage
{
    public SKBitmap Bitmap { get; } = bitmap;
    public int Width => Bitmap.Width;
    public int Height => Bitmap.Height;
    public float HorizontalResolution { get; private set; } = horizontalResolution;
    public float VerticalResolution { get; private set; } = verticalResolution;

    /// <summary>The pixel layout every picture here is drawn in.</summary>
    public static SKImageInfo Layout(int width, int height) =>
        new(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);

    /// <summary>Decodes a JPEG or PNG; its resolution comes from the JFIF header, 72 dpi without one.</summary>
    public static SkiaImage Decode(byte[] file)
    {
        using SKData data = SKData.CreateCopy(file);
        using SKCodec codec = SKCodec.Create(data) ?? throw new InvalidDataException("not a picture that can be read");
        SKBitmap bitmap = new(Layout(codec.Info.Width, codec.Info.Height));
        SKCodecResult result = codec.GetPixels(bitmap.Info, bitmap.GetPixels());
        if (result is not SKCodecResult.Success)
        {
            bitmap.Dispose();
            throw new InvalidDataException($"the picture cannot be decoded ({result})");
        }
        (float x, float y) = Jfif.DensityOf(file) ?? (72, 72);
        return new(bitmap, x, y);
    }

    public void SetResolution(float x, float y)
    {
        HorizontalResolution = x;
        VerticalResolution = y;
    }

    public ImageLockState Lock(LockMode mode, out BitwiseImageData data)
    {
        data = new BitwiseImageData
        {
            safePtr = Bitmap.GetPixels(), stride = Bitmap.RowBytes, w = Width, h = Height,
            bitsPerPixel = 32, bytesPerPixel = 4, rOff = 0, gOff = 1, bOff = 2, aOff = 3
        };
        return new ImageLockState();
    }

    public IMemoryImage Clone() => new SkiaImage(Bitmap.Copy(), HorizontalResolution, VerticalResolution);

    public IMemoryImage PerformTransform(Transform transform) => transform.Perform(this);

    public void Save(Stream stream, ImageFileFormat format, ImageSaveOptions? options = null)
    {
        int quality = options?.Quality is { } asked and not -1 ? asked : 75;
        SKEncodedImageFormat encoded = format switch
        {
            ImageFileFormat.Jpeg => SKEncodedImageFormat.Jpeg,
            ImageFileFormat.Png => SKEncodedImageFormat.Png,
            _ => throw new ArgumentException($"pictures are saved as JPEG or PNG, not {format}", nameof(format))
        };
        using SKData data = Bitmap.Encode(encoded, quality);
        byte[] bytes = data.ToArray();
        stream.Write(format is ImageFileFormat.Jpeg ? Jfif.WithDensity(bytes, HorizontalResolution, VerticalResolution) : bytes);
    }

    public void Dispose() => Bitmap.Dispose();
}

/// <summary>
/// The resolution in a JPEG's JFIF header (the APP0 segment right after the start of the file),
/// which SkiaSharp neither reads nor writes.
/// </summary>
internal static class Jfif
{
    public static bool IsJpeg(byte[] file) => file is [0xFF, 0xD8, 0xFF, ..];

    private static bool HasHeader(byte[] jpeg) =>
        IsJpeg(jpeg) && jpeg.Length >= 20 && jpeg[3] == 0xE0 && jpeg.AsSpan(6, 5).SequenceEqual("JFIF\0"u8);

    /// <summary>The dots per inch, or null when the header gives none (units 0 give an aspect ratio only).</summary>
    public static (float X, float Y)? DensityOf(byte[] jpeg)
    {
        if (!HasHeader(jpeg))
            return null;
        float x = jpeg[14] << 8 | jpeg[15], y = jpeg[16] << 8 | jpeg[17];
        if (x is 0 || y is 0)
            return null;
        return jpeg[13] switch
        {
            1 => (x, y),
            2 => (x * 2.54f, y * 2.54f),
            _ => null
        };
    }

    /// <summary>The JPEG with its density set in dots per inch; a header is put in when it has none.</summary>
    public static byte[] WithDensity(byte[] jpeg, float x, float y)
    {
        if (!HasHeader(jpeg))
        {
            byte[] header = [0xFF, 0xE0, 0, 16, .. "JFIF\0"u8, 1, 1, 0, 0, 0, 0, 0, 0, 0];
            jpeg = [.. jpeg.AsSpan(0, 2), .. header, .. jpeg.AsSpan(2)];
        }
        ushort across = (ushort)Math.Clamp(Math.Round(x), 1, ushort.MaxValue);
        ushort down = (ushort)Math.Clamp(Math.Round(y), 1, ushort.MaxValue);
        jpeg[13] = 1;
        (jpeg[14], jpeg[15], jpeg[16], jpeg[17]) = ((byte)(across >> 8), (byte)across, (byte)(down >> 8), (byte)down);
        return jpeg;
    }
}
