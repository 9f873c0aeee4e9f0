/*
 * A timed bitmap subtitle cue: start and end in milliseconds, pixel dimensions, and a byte buffer
 * named Gray.
 */
namespace AiSrt.Models;

public sealed record BitmapSubtitleCue
{
    public required long StartMs { get; init; }
    public required long EndMs { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Gray { get; init; }
}
