using System.Buffers;
using System.Buffers.Binary;

using AiSrt.Models;

using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Parses the presentation segments of a Blu-ray PGS subtitle stream (.sup) into bitmap cues,
/// one per epoch window. A presentation composition segment with objects opens a cue at its
/// presentation timestamp once its display set ends; the next composition that is not a
/// palette update closes it at that composition's timestamp. A palette-update composition that
/// redraws objects while a cue is open may replace that cue's graphic when it carries more ink,
/// keeping the cue's start. A composition state of 0x80 (epoch start) drops the objects and
/// palettes of the previous epoch. Objects are run-length encoded bitmaps whose colour indices
/// map through the palette to luminance times opacity.
/// </summary>
public static class PgsSubtitleParser
{
    public static IEnumerable<BitmapSubtitleCue> Parse(string supPath, ILogger logger)
    {
        const long LastCueSeconds = 3;

        using var stream = new FileStream(supPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        var header = new byte[13];
        var palettes = new Dictionary<byte, byte[]>();
        var objects = new Dictionary<ushort, PgsObject>();
        PresentationComposition composition = null;
        PendingCue pending = null;
        bool croppingReported = false;
        int count = 0;

        while (true)
        {
            // Remembered before reading so errors report where the failing segment began.
            long segmentOffset = stream.Position;
            int read = stream.ReadAtLeast(header, 13, throwOnEndOfStream: false);
            if (read == 0)
            {
                break;
            }

            // A partial header is truncation, whereas zero bytes at a segment boundary is a clean
            // end.
            if (read < 13)
            {
                throw Truncated(supPath, segmentOffset);
            }

            if (header[0] != (byte)'P' || header[1] != (byte)'G')
            {
                throw new InvalidOperationException(
                    $"'{supPath}' is not a valid PGS subtitle stream: the 'PG' segment magic is missing at offset {segmentOffset}.");
            }

            // Presentation timestamps tick at 90 kHz.
            long ptsMs = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2)) / 90u;
            byte segmentType = header[10];
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(11));
            // Length comes from a 16-bit field, so a payload never exceeds 65535 bytes.
            byte[] payload = length > 0 ? new byte[length] : Array.Empty<byte>();
            if (length > 0 && stream.ReadAtLeast(payload, length, throwOnEndOfStream: false) < length)
            {
                throw Truncated(supPath, segmentOffset);
            }

            BitmapSubtitleCue finished = null;
            switch (segmentType)
            {
                case 0x16: // presentation composition
                    composition = ReadComposition(payload, ptsMs, supPath, segmentOffset, objects, palettes, logger, ref croppingReported);
                    break;
                case 0x14: // palette definition
                    ReadPalette(payload, supPath, segmentOffset, palettes);
                    break;
                case 0x15: // object definition
                    ReadObject(payload, supPath, segmentOffset, objects, logger);
                    break;
                case 0x80: // end of display set
                    // The composition is held until its display set ends so the palette and object
                    // segments between it and this marker are available when composing.
                    if (composition != null)
                    {
                        // A palette update that redraws objects while a cue is open refines that
                        // cue instead of closing it. One with no objects, or arriving with no open
                        // cue, falls through and is treated as a normal composition.
                        if (composition.PaletteUpdate && composition.Objects.Count > 0 && pending != null)
                        {
                            pending = MoreLegible(pending, Compose(composition, objects, palettes, logger));
                            composition = null;
                        }
                        else
                        {
                            if (pending != null)
                            {
                                // The open cue always ends at the timestamp of the next non-update
                                // composition, including an empty one that only clears the screen.
                                finished = Close(pending, composition.PtsMs, logger);
                                pending = null;
                            }

                            // A composition with no objects only clears the screen and opens
                            // nothing.
                            if (composition.Objects.Count > 0)
                            {
                                pending = Compose(composition, objects, palettes, logger);
                            }

                            composition = null;
                        }
                    }

                    break;
                case 0x17: // window definition: the page box comes from the objects
                    break;
            }

            if (finished != null)
            {
                count++;
                yield return finished;
            }
        }

        if (pending != null)
        {
            logger.LogWarning(
                "The last PGS cue (starting at {Start} ms) is never cleared by the stream; giving it {Seconds}s.",
                pending.StartMs, LastCueSeconds);
            // No later composition ever cleared this cue, so it gets a fixed length counted from
            // its start; LastCueSeconds 3 gives, for example, 12000 ms to 15000 ms.
            BitmapSubtitleCue last = Close(pending, pending.StartMs + LastCueSeconds * 1000, logger);
            if (last != null)
            {
                count++;
                yield return last;
            }
        }

        logger.LogInformation("Parsed {Count} bitmap cues from {File}", count, Path.GetFileName(supPath));
    }

    // A cue under composition: a later palette-update composition within the same window
    // may replace its graphic, chosen by ink coverage.
    private sealed record PendingCue(long StartMs, int Width, int Height, byte[] Gray);

    // One object (0x15), fragments accumulating until the last-in-sequence flag.
    private sealed class PgsObject(int width, int height)
    {
        private readonly ArrayBufferWriter<byte> _data = new();

        public int Width { get; } = width;
        public int Height { get; } = height;
        public bool IsComplete { get; set; }
        public ReadOnlySpan<byte> Data => _data.WrittenSpan;

        public void Append(ReadOnlySpan<byte> fragment)
        {
            _data.Write(fragment);
        }
    }

    // One reference block in a presentation composition: which object appears and where.
    private sealed record CompositionObject(ushort ObjectId, int X, int Y);

    private sealed record PresentationComposition(long PtsMs, byte PaletteId, bool PaletteUpdate, List<CompositionObject> Objects);

    // The more legible of two compositions of one cue's window: the one with more ink.
    // Later updates replace the whole graphic, so the candidate's box is its own.
    private static PendingCue MoreLegible(PendingCue current, PendingCue candidate)
    {
        if (candidate == null)
        {
            return current;
        }

        // Ties keep the current graphic, so an update only wins with strictly more ink. For
        // example, sums of 51000 against 51000 leave the first drawing in place. The winner keeps
        // the earlier start so the cue's timing never moves forward.
        return Ink(candidate.Gray) > Ink(current.Gray)
            ? candidate with { StartMs = current.StartMs }
            : current;
    }

    /// <summary>
    /// Sums raw gray values, so a bright stroke counts more than a faint one of equal area; a
    /// 16M-pixel canvas of 255 sums to about 4.3e9, which is why this is a long.
    /// </summary>
    private static long Ink(byte[] gray)
    {
        long ink = 0;
        foreach (byte pixel in gray)
        {
            ink += pixel;
        }

        return ink;
    }

    private static BitmapSubtitleCue Close(PendingCue pending, long endMs, ILogger logger)
    {
        // Zero or negative length, as when two compositions share a timestamp, yields no cue
        // rather than an empty interval.
        if (endMs <= pending.StartMs)
        {
            logger.LogWarning(
                "Skipping a PGS cue starting at {Start} ms: it ends at {End} ms, so it is never displayed.",
                pending.StartMs, endMs);
            return null;
        }

        return new BitmapSubtitleCue
        {
            StartMs = pending.StartMs,
            EndMs = endMs,
            Width = pending.Width,
            Height = pending.Height,
            Gray = pending.Gray,
        };
    }

    private static PresentationComposition ReadComposition(
        byte[] payload,
        long ptsMs,
        string supPath,
        long segmentOffset,
        Dictionary<ushort, PgsObject> objects,
        Dictionary<byte, byte[]> palettes,
        ILogger logger,
        ref bool croppingReported)
    {
        if (payload.Length < 11)
        {
            throw Malformed(supPath, "presentation composition segment", segmentOffset);
        }

        byte state = payload[7];
        bool paletteUpdate = (payload[8] & 0x80) != 0;
        byte paletteId = payload[9];
        int objectCount = payload[10];

        // 0x80 is an epoch start: objects and palettes of the previous epoch are dropped.
        if (state == 0x80)
        {
            // Clearing here, while the composition is read, means the definitions that follow in
            // this display set start a fresh epoch and stale ids cannot leak into it.
            objects.Clear();
            palettes.Clear();
        }

        var references = new List<CompositionObject>(objectCount);
        int position = 11;
        for (int index = 0; index < objectCount; index++)
        {
            // Each object reference: object id (2), window id (1), cropped flag in the top
            // bit of a flags byte, horizontal position (2), vertical position (2).
            if (position + 8 > payload.Length)
            {
                throw Malformed(supPath, "presentation composition segment", segmentOffset);
            }

            ushort objectId = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(position));
            byte flags = payload[position + 3];
            int x = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(position + 4));
            int y = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(position + 6));
            position += 8;

            // Cropping left out: +8 bytes of crop rectangle. Render uncropped.
            if ((flags & 0x80) != 0)
            {
                // The crop rectangle is length-checked and skipped; placement still uses the
                // uncropped object.
                if (position + 8 > payload.Length)
                {
                    throw Malformed(supPath, "presentation composition segment", segmentOffset);
                }

                position += 8;
                // Warns once per parse, not once per object.
                if (!croppingReported)
                {
                    logger.LogWarning("This PGS stream crops some subtitle objects; AiSrt renders them uncropped.");
                    croppingReported = true;
                }
            }

            references.Add(new CompositionObject(objectId, x, y));
        }

        return new PresentationComposition(ptsMs, paletteId, paletteUpdate, references);
    }

    private static void ReadPalette(byte[] payload, string supPath, long segmentOffset, Dictionary<byte, byte[]> palettes)
    {
        if (payload.Length < 2)
        {
            throw Malformed(supPath, "palette definition segment", segmentOffset);
        }

        byte paletteId = payload[0];
        if (!palettes.TryGetValue(paletteId, out byte[] palette))
        {
            palette = new byte[256];
            palettes[paletteId] = palette;
        }

        // Entries are id, luminance, two colour-difference bytes and opacity (5 bytes each).
        // Only a gray image is built, so luminance times opacity is the whole story.
        for (int entry = 2; entry + 5 <= payload.Length; entry += 5)
        {
            byte id = payload[entry];
            int luminance = payload[entry + 1];
            int opacity = payload[entry + 4]; // 0 transparent .. 255 opaque
            // Opacity scales luminance into 0..255. For example luminance 200 at opacity 128 gives
            // 100.
            palette[id] = (byte)(luminance * opacity / 255);
        }
    }

    private static void ReadObject(byte[] payload, string supPath, long segmentOffset, Dictionary<ushort, PgsObject> objects, ILogger logger)
    {
        if (payload.Length < 4)
        {
            throw Malformed(supPath, "object definition segment", segmentOffset);
        }

        ushort objectId = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(0));
        // The version byte at 2 and the data length at 4..6 are skipped: the segment
        // length already bounds the RLE data.
        byte sequenceFlags = payload[3];
        int position = 4;

        // A continuation is appended even after an object was marked complete; only the
        // first-in-sequence flag resets the data.
        PgsObject current;
        if ((sequenceFlags & 0x80) != 0) // first in sequence: dimensions follow
        {
            if (payload.Length < 11)
            {
                throw Malformed(supPath, "object definition segment", segmentOffset);
            }

            int width = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(7));
            int height = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(9));
            position = 11;
            current = new PgsObject(width, height);
            // A new first fragment replaces any earlier object with this id, discarding its data
            // even if incomplete.
            objects[objectId] = current;
        }
        else if (!objects.TryGetValue(objectId, out current))
        {
            // A continuation whose first fragment never arrived: skip rather than abort.
            logger.LogWarning("Skipping a PGS fragment for object {Id}: its first fragment is missing.", objectId);
            return;
        }

        current.Append(payload.AsSpan(position));
        if ((sequenceFlags & 0x40) != 0) // last in sequence
        {
            current.IsComplete = true;
        }
    }

    // Paints one cue window's objects onto a page sized to their union bounding box. Spans
    // beyond an object's declared width are clipped.
    private static PendingCue Compose(
        PresentationComposition composition,
        Dictionary<ushort, PgsObject> objects,
        Dictionary<byte, byte[]> palettes,
        ILogger logger)
    {
        if (!palettes.TryGetValue(composition.PaletteId, out byte[] palette))
        {
            logger.LogWarning(
                "Skipping the PGS cue at {Start} ms: it uses palette {Id}, which the stream never defines.",
                composition.PtsMs, composition.PaletteId);
            return null;
        }

        // Resolve the graphic first: the page box is the union of the drawable objects.
        var drawn = new List<(CompositionObject Placement, PgsObject Object)>(composition.Objects.Count);
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxX = int.MinValue;
        int maxY = int.MinValue;

        foreach (CompositionObject placement in composition.Objects)
        {
            if (!objects.TryGetValue(placement.ObjectId, out PgsObject graphic))
            {
                logger.LogWarning(
                    "The PGS cue at {Start} ms references object {Id}, which the stream never defines; skipping that object.",
                    composition.PtsMs, placement.ObjectId);
                continue;
            }

            if (graphic.Width <= 0 || graphic.Height <= 0)
            {
                logger.LogWarning(
                    "Skipping PGS object {Id} at {Start} ms: it declares a {Width}x{Height} image.",
                    placement.ObjectId, composition.PtsMs, graphic.Width, graphic.Height);
                continue;
            }

            if (!graphic.IsComplete)
            {
                logger.LogWarning(
                    "PGS object {Id} at {Start} ms is missing its last fragment; drawing what was received.",
                    placement.ObjectId, composition.PtsMs);
            }

            drawn.Add((placement, graphic));

            // The page is the union box of drawable objects only; skipped objects do not widen it.
            // Two 100x20 objects at (50,10) and (200,40) give a 250x50 page.
            minX = Math.Min(minX, placement.X);
            minY = Math.Min(minY, placement.Y);
            maxX = Math.Max(maxX, placement.X + graphic.Width);
            maxY = Math.Max(maxY, placement.Y + graphic.Height);
        }

        if (drawn.Count == 0)
        {
            return null;
        }

        int canvasWidth = maxX - minX;
        int canvasHeight = maxY - minY;
        // Caps the canvas at 16M pixels (for example 4096x4096) so one bogus placement or size
        // cannot force a huge allocation; the long product avoids int overflow before the check.
        if (canvasWidth <= 0 || canvasHeight <= 0 || (long)canvasWidth * canvasHeight > 16L * 1024 * 1024)
        {
            logger.LogWarning(
                "Skipping the PGS cue at {Start} ms: its composition spans an unusable {Width}x{Height} area.",
                composition.PtsMs, canvasWidth, canvasHeight);
            return null;
        }

        var canvas = new byte[canvasWidth * canvasHeight];
        foreach ((CompositionObject placement, PgsObject graphic) in drawn)
        {
            // Origins are shifted by the union minimum, so every drawn object starts at or after
            // canvas (0,0).
            Draw(canvas, canvasWidth, canvasHeight, placement.X - minX, placement.Y - minY, graphic, palette);
        }

        return new PendingCue(composition.PtsMs, canvasWidth, canvasHeight, canvas);
    }

    // RLE decoder of the PGS bitmap format: a non-zero byte is one pixel of that colour; a
    // 0x00 escape either ends a line or introduces a 6- or 14-bit run count, followed by a
    // colour byte or standing for colour 0.
    private static void Draw(byte[] canvas, int canvasWidth, int canvasHeight, int originX, int originY, PgsObject graphic, byte[] palette)
    {
        ReadOnlySpan<byte> rle = graphic.Data;
        int position = 0;
        int column = 0;
        int row = 0;

        // Decoding stops at the declared height even if RLE data remains, so surplus lines from a
        // bad stream never paint outside the object.
        while (position < rle.Length && row < graphic.Height)
        {
            int runLength;
            byte color;

            byte first = rle[position++];
            if (first != 0)
            {
                runLength = 1;
                color = first;
            }
            else
            {
                if (position >= rle.Length)
                {
                    // A trailing 0x00 with no flags byte ends the object quietly; whatever was
                    // painted so far stays.
                    break;
                }

                byte flags = rle[position++];
                if (flags == 0)
                {
                    column = 0; // end of line
                    row++;
                    continue;
                }

                switch (flags & 0xC0)
                {
                    case 0x00: // 00NNNNNN: run of colour 0
                        runLength = flags & 0x3F;
                        color = 0;
                        // A zero-length 6-bit run encodes nothing: column does not advance and the
                        // loop reads on, so no guard against zero runs is needed.
                        break;
                    case 0x40: // 01NNNNNN NNNNNNNN: 14-bit run of colour 0
                        if (position >= rle.Length)
                        {
                            return;
                        }

                        // A 14-bit run reaches 16383 pixels, far past any object width; the clip
                        // against graphic.Width below keeps it inside the object's row.
                        runLength = ((flags & 0x3F) << 8) | rle[position++];
                        color = 0;
                        break;
                    case 0x80: // 10NNNNNN CCCCCCCC: run of colour C
                        if (position >= rle.Length)
                        {
                            return;
                        }

                        runLength = flags & 0x3F;
                        color = rle[position++];
                        break;
                    default: // 11NNNNNN NNNNNNNN CCCCCCCC: 14-bit run of colour C
                        if (position + 1 >= rle.Length)
                        {
                            return;
                        }

                        runLength = ((flags & 0x3F) << 8) | rle[position++];
                        color = rle[position++];
                        break;
                }
            }

            // Colour indices are bytes and every palette array holds 256 entries, so this lookup
            // cannot go out of range. Entries a palette segment never set stay 0 and draw as
            // background.
            byte gray = palette[color];
            int y = originY + row;
            // Rows below the canvas are dropped rather than wrapped into the next row, and gray 0
            // is skipped because the canvas already starts at 0.
            if (gray != 0 && y >= 0 && y < canvasHeight)
            {
                int from = Math.Max(0, column);
                int to = Math.Min(graphic.Width, column + runLength);
                int rowStart = y * canvasWidth;
                for (int x = from; x < to; x++)
                {
                    int canvasX = originX + x;
                    if (canvasX >= 0 && canvasX < canvasWidth)
                    {
                        canvas[rowStart + canvasX] = gray;
                    }
                }
            }

            column += runLength;
        }
    }

    private static InvalidOperationException Truncated(string supPath, long segmentOffset)
        => new($"'{supPath}' ends in the middle of a PGS segment (offset {segmentOffset}): the file is truncated.");

    private static InvalidOperationException Malformed(string supPath, string segmentName, long segmentOffset)
        => new($"'{supPath}' contains a malformed PGS {segmentName} at offset {segmentOffset}.");
}
