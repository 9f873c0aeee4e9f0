using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using AiSrt.Models;

namespace AiSrt.Services;

/// <summary>
/// Writes a bitmap subtitle cue as an 8-bit grayscale image file for the OCR engine: a binary
/// PGM (P5) for tesseract, a PNG for a vision model.
///
/// The cue's gray values are ink (luminance times opacity) on a zero, transparent background,
/// so they are inverted here: dark text on a white page is what tesseract reads best. The picture
/// is enlarged by the upscale factor with bilinear interpolation and framed by a white margin,
/// since text touching the image border is often lost.
/// </summary>
public static class SubtitleImageWriter
{
    private const int Margin = 10;

    public static void WritePgm(BitmapSubtitleCue cue, string path, int upscale, CancellationToken ct)
    {
        var (width, height, pixels) = Render(cue, upscale, ct);

        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n"));
        file.Write(pixels);
    }

    public static void WritePng(BitmapSubtitleCue cue, string path, int upscale, CancellationToken ct)
    {
        var (width, height, pixels) = Render(cue, upscale, ct);

        // Every scanline starts with its filter type, 0 (none), before it is deflated.
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal))
        {
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(pixels, y * width, width);
            }
        }

        // Width, height, bit depth 8, color type 0 (grayscale), default compression, filter and
        // no interlacing.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;

        using var file = File.Create(path);
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(file, "IHDR", header);
        WriteChunk(file, "IDAT", compressed.ToArray());
        WriteChunk(file, "IEND", []);
    }

    /// <summary>The inverted, enlarged and framed picture, one byte per pixel, row by row.</summary>
    private static (int Width, int Height, byte[] Pixels) Render(BitmapSubtitleCue cue, int upscale, CancellationToken ct)
    {
        int innerWidth = cue.Width * upscale, innerHeight = cue.Height * upscale;
        int width = innerWidth + 2 * Margin, height = innerHeight + 2 * Margin;
        var pixels = new byte[width * height];
        Array.Fill(pixels, (byte)255);

        for (var y = 0; y < innerHeight; y++)
        {
            ct.ThrowIfCancellationRequested();
            var (y0, y1, fy) = Sample(y, upscale, cue.Height);

            for (var x = 0; x < innerWidth; x++)
            {
                var (x0, x1, fx) = Sample(x, upscale, cue.Width);
                double top = Lerp(cue.Gray[y0 * cue.Width + x0], cue.Gray[y0 * cue.Width + x1], fx);
                double bottom = Lerp(cue.Gray[y1 * cue.Width + x0], cue.Gray[y1 * cue.Width + x1], fx);
                pixels[(y + Margin) * width + x + Margin] = (byte)(255 - (int)Math.Round(Lerp(top, bottom, fy)));
            }
        }

        return (width, height, pixels);
    }

    /// <summary>
    /// The two source pixels an output pixel falls between, and its weight towards the second:
    /// output pixel centres are mapped back onto the source grid and clamped to its edges.
    /// </summary>
    private static (int First, int Second, double Weight) Sample(int position, int upscale, int size)
    {
        var source = Math.Clamp((position + 0.5) / upscale - 0.5, 0, size - 1);
        var first = (int)source;
        return (first, Math.Min(first + 1, size - 1), source - first);
    }

    private static double Lerp(double a, double b, double weight) => a + (b - a) * weight;

    /// <summary>Length, type, data, then the CRC-32 of type and data.</summary>
    private static void WriteChunk(Stream file, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, body);
        data.CopyTo(body, 4);

        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        file.Write(word);
        file.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(body));
        file.Write(word);
    }

    /// <summary>The CRC-32 (reflected polynomial 0xEDB88320) that PNG chunks end with.</summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }
}
