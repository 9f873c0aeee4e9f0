/*
 * Translates subtitle files through an ITranslator, sending blocks in batches of _batchSize. For
 * .srt input, TranslateAsync parses the source and picks an output path, switching to a stacked
 * name when the existing output belongs to another track. It offers to resume a partial output and
 * backs up what was there, then streams kept and newly translated blocks to disk with a flush
 * after each batch. It ends with CheckReadingSpeedAsync, which may condense and rewrite the file.
 * TranslateAssAsync keeps every translation in memory, runs the same reading-speed check and saves
 * the .ass/.ssa document once at the end. The _promptShown flag makes the prompt banner print only
 * once per instance.
 */
using AiSrt.Helpers;
using AiSrt.Models;
using Microsoft.Extensions.Logging;
using System.Text;

namespace AiSrt.Services;

public class TranslationService
{
    private readonly ITranslator _translator;
    private readonly ILogger _logger;
    /// <summary>
    /// Number of blocks per TranslateBatchAsync call, also used as the batch size when condensing;
    /// for example 95 blocks with a size of 40 go out as batches of 40, 40 and 15.
    /// </summary>
    private readonly int _batchSize;
    /// <summary>
    /// Passed to SrtParser.BreakLines for every translated .srt block and to CondenseAsync on the
    /// .srt path; the .ass path passes int.MaxValue instead.
    /// </summary>
    private readonly int _maxLineLength;
    private readonly ReadingSpeedOptions _readingSpeed;

    /// <summary>
    /// Set by DisplayPromptInfo so that a run translating several files shows the banner only
    /// before the first one.
    /// </summary>
    private bool _promptShown = false;

    public TranslationService(ITranslator translator, ILogger logger, int batchSize, int maxLineLength, ReadingSpeedOptions? readingSpeed = null)
    {
        _translator = translator;
        _logger = logger;
        _batchSize = batchSize;
        _maxLineLength = maxLineLength;
        // Defaults when no options are given: checking on at 20 characters per second, with
        // condensing off, so the two prompt texts are only handed to ReadingSpeedChecker.
        _readingSpeed = readingSpeed ?? new ReadingSpeedOptions(
            Check: true,
            MaxCharsPerSecond: 20.0,
            Condense: false,
            CondenseSystemPrompt: "You are a professional subtitle editor. You condense subtitles so they can be read in the time they are displayed, keeping their meaning, tone and language. You never translate.",
            CondenseInstruction: "Each entry below starts with its maximum length in brackets, for example [42]. Rewrite each entry so it fits in that many characters: shorten wording, drop fillers and repetitions, keep names and the essential meaning. Keep the language of the entry. Do not output the bracketed number. Reply with one rewritten entry per input, in the same order, each followed by a line containing exactly ===END_BLOCK===.");
    }

    /// <param name="namedAfter">The file the output is named after, when <paramref name="inputFilePath"/> is a
    /// converted copy of it (movie.vtt read through movie.converted.srt still gives movie.fr.srt).</param>
    public async Task<string> TranslateAsync(string inputFilePath, string sourceLang, string targetLang, CancellationToken ct, Glossary? glossary = null, string? namedAfter = null)
    {
        // Falls back to the raw code when LanguageHelper returns null for it.
        var sourceName = LanguageHelper.GetLanguageName(sourceLang) ?? sourceLang;
        var targetName = LanguageHelper.GetLanguageName(targetLang) ?? targetLang;

        _logger.LogInformation("Translating {File} from {Source} to {Target}",
            Path.GetFileName(inputFilePath), sourceName, targetName);

        // Runs before parsing, so the banner appears even when the file is then rejected.
        DisplayPromptInfo(sourceName, targetName);

        var blocks = SrtParser.Parse(inputFilePath, _logger);
        if (blocks.Count == 0)
        {
            throw new InvalidOperationException(
                $"No subtitle block found in {Path.GetFileName(inputFilePath)}. Is it a valid .srt file?");
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(inputFilePath))!;
        namedAfter ??= inputFilePath;
        // A stacked output name is only considered when SplitLanguageSuffix reports the name as
        // Labelled.
        var stackingPossible = SubtitleFileNames.SplitLanguageSuffix(namedAfter).Labelled;

        var outputFilePath = SubtitleFileNames.TranslationPath(namedAfter, targetLang, ".srt");
        var conflictingName = Path.GetFileName(outputFilePath);
        // Null means there is no output yet; otherwise its blocks drive the stacking check and the
        // resume offer.
        var existing = File.Exists(outputFilePath) ? SrtParser.Parse(outputFilePath, _logger) : null;

        // If the output file already translates another subtitle track, the
        // output of THIS file goes to a stacked name rather than replacing it.
        if (stackingPossible && existing != null && !IsTranslationOf(existing, blocks))
        {
            outputFilePath = SubtitleFileNames.StackedTranslationPath(namedAfter, targetLang, ".srt");
            _logger.LogInformation(
                "{Existing} already holds the translation of another subtitle track. Writing to {Output} instead.",
                conflictingName,
                Path.GetFileName(outputFilePath));

            // The stacked file may itself hold a partial translation of this track, so it is
            // parsed for the resume step below.
            existing = File.Exists(outputFilePath) ? SrtParser.Parse(outputFilePath, _logger) : null;
        }

        var resumeStartIndex = 0;
        List<SubtitleBlock>? keptBlocks = null;

        if (existing != null)
        {
            var count = existing.Count;

            // Resume is offered only when the output has some blocks but fewer than the source; an
            // output of equal or greater length is backed up by moving it and then fully
            // re-translated.
            if (count > 0 && count < blocks.Count && PromptResume(count, blocks.Count))
            {
                // The last translated block may have been cut off by the crash there
                // was: its wording is most likely unusable, so it is re-translated

                var position = count - 2;

                // The check uses the last block that would be kept: with 50 existing blocks,
                // position 48 compares the 49th block, 49 blocks are kept and work resumes with
                // the 50th. With a single existing block, position is -1, the check is skipped and
                // nothing is kept, but keptBlocks is still non-null.
                if (position >= 0 && existing[position].Index != blocks[position].Index)
                {
                    _logger.LogWarning(
                        "The existing translation does not match the source file (index mismatch at block {Position}). Translating from scratch.",
                        position + 1);
                }
                else
                {
                    keptBlocks = existing.Take(count - 1).ToList();
                    resumeStartIndex = count - 1;
                }
            }
        }

        // Checked before any file is touched, so cancelling at the prompt leaves the existing
        // output in place.
        ct.ThrowIfCancellationRequested();

        if (existing != null)
        {
            // The backup name comes from the output name without its extension, for example
            // movie.fr.srt gives movie.fr.bak.srt, and any older backup is overwritten.
            var backup = Path.Combine(directory, Path.GetFileNameWithoutExtension(outputFilePath) + ".bak.srt");

            try
            {
                // When resuming, the file stays in place and is rewritten from keptBlocks;
                // otherwise it is moved aside so the output starts as a new file.
                if (keptBlocks != null)
                {
                    File.Copy(outputFilePath, backup, overwrite: true);
                }
                else
                {
                    File.Move(outputFilePath, backup, overwrite: true);
                }

                _logger.LogInformation("Existing file backed up to {Backup}", Path.GetFileName(backup));
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so this handler has to come
                // first for a vanished file to count as nothing lost rather than as a failed
                // backup.
                _logger.LogWarning("{File} disappeared before it could be backed up. Continuing.", Path.GetFileName(outputFilePath));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The output is opened without append, which would silently
                // overwrite an existing translation. If the backup cannot be made
                // (file locked, permission denied...), stop rather than destroy
                // hours of work with no way back to it.
                if (keptBlocks == null)
                {
                    throw new InvalidOperationException(
                        $"Could not back up {Path.GetFileName(outputFilePath)} to {Path.GetFileName(backup)} " +
                        $"({ex.Message}). Refusing to overwrite the existing translation without a backup.", ex);
                }

                // Resuming: the kept blocks are rewritten into the same file,
                // which is truncated when it is opened for writing.
                _logger.LogWarning(
                    "Could not back up {File} ({Message}). Continuing without a backup.",
                    Path.GetFileName(outputFilePath), ex.Message);
            }
        }

        if (keptBlocks != null)
        {
            _logger.LogInformation("Resuming at block {Position}/{Total} ({Kept} blocks kept)",
                resumeStartIndex + 1, blocks.Count, keptBlocks.Count);
        }

        // Example: 95 blocks resumed at index 49 leave 46 to translate; with a batch size of 20
        // that is ceil(2.3) = 3 batches.
        var blocksToTranslate = blocks.Count - resumeStartIndex;
        var batchCount = (int)Math.Ceiling((double)blocksToTranslate / _batchSize);

        _logger.LogInformation("{Total} blocks to translate in {Batches} batches of {Size}. Please wait, this may take several minutes...",
            blocksToTranslate, batchCount, _batchSize);

        var startTime = DateTime.Now;
        _logger.LogInformation("Started at {StartTime:HH:mm:ss}", startTime);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Progress counts over all blocks and starts at the resume point, so kept blocks show as
        // already done.
        var progress = new ConsoleProgress(_logger, "blocks", blocks.Count, resumeStartIndex);

        // Opened without append, which truncates the file; the writer is disposed before the
        // reading-speed check reads the file back complete.
        await using (var writer = new StreamWriter(outputFilePath, append: false, Encoding.UTF8))
        {
            await WriteTranslationAsync(writer, blocks, keptBlocks, resumeStartIndex, sourceLang, targetLang, glossary, progress, ct);
        }

        progress.Complete();
        stopwatch.Stop();

        var endTime = DateTime.Now;
        _logger.LogInformation("Finished at {EndTime:HH:mm:ss} - Total time: {Elapsed:h\\:mm\\:ss}", endTime, stopwatch.Elapsed);

        // Works on the file as written, so kept blocks are checked along with the new ones.
        await CheckReadingSpeedAsync(outputFilePath, ct);

        _logger.LogInformation("Translation complete. Output: {File}", outputFilePath);

        return outputFilePath;
    }

    /// <summary>
    /// Writes the kept blocks and then translates the remaining ones, batch by batch
    /// </summary>
    private async Task WriteTranslationAsync(StreamWriter writer, List<SubtitleBlock> blocks, List<SubtitleBlock>? keptBlocks, int resumeStartIndex, string sourceLang, string targetLang, Glossary? glossary, ConsoleProgress progress, CancellationToken ct)
    {
        // Kept blocks are rewritten from memory with their lines joined by CRLF; they are not
        // re-broken to _maxLineLength.
        if (keptBlocks != null)
        {
            foreach (var kept in keptBlocks)
            {
                await writer.WriteLineAsync(kept.Index.ToString());
                await writer.WriteLineAsync(kept.Time);
                await writer.WriteLineAsync(string.Join("\r\n", kept.TextLines));
                await writer.WriteLineAsync();
            }

            await writer.FlushAsync(ct);
        }

        // Batches are aligned on the resume point rather than on multiples of _batchSize: resuming
        // at 49 with batches of 20 sends 49-68, 69-88, then 89 onward.
        for (int i = resumeStartIndex; i < blocks.Count; i += _batchSize)
        {
            ct.ThrowIfCancellationRequested();

            var batchBlocks = blocks.Skip(i).Take(_batchSize).ToList();

            var glossaryInstruction = glossary?.InstructionFor(batchBlocks.SelectMany(b => b.TextLines));

            // The result is read by position, one translation per block of batchBlocks, in the
            // same order.
            var translations = await _translator.TranslateBatchAsync(batchBlocks, sourceLang, targetLang, ct, glossaryInstruction);

            for (int j = 0; j < batchBlocks.Count; j++)
            {
                // Each translation is re-broken to _maxLineLength before it is written.
                var translatedText = SrtParser.BreakLines(translations[j], _maxLineLength);

                await writer.WriteLineAsync(batchBlocks[j].Index.ToString());
                await writer.WriteLineAsync(batchBlocks[j].Time);
                await writer.WriteLineAsync(translatedText);
                await writer.WriteLineAsync();
            }

            // Flushing after every batch keeps the blocks finished before a crash or cancellation
            // on disk for a later resume; a block cut off mid-write is why resuming drops the last
            // existing block.
            await writer.FlushAsync(ct);

            // Reports an absolute block count, capped at the total for the last, shorter batch.
            progress.Report(Math.Min(i + _batchSize, blocks.Count));
        }
    }

    /// <summary>
    /// Translates an .ass/.ssa file while keeping its timing, styles and the way
    /// each line is positioned. Only the text of the dialogue lines is translated.
    /// </summary>
    public async Task<string> TranslateAssAsync(string inputFilePath, string sourceLang, string targetLang, CancellationToken ct, Glossary? glossary = null)
    {
        var sourceName = LanguageHelper.GetLanguageName(sourceLang) ?? sourceLang;
        var targetName = LanguageHelper.GetLanguageName(targetLang) ?? targetLang;

        _logger.LogInformation("Translating {File} from {Source} to {Target}, keeping its styles",
            Path.GetFileName(inputFilePath), sourceName, targetName);

        DisplayPromptInfo(sourceName, targetName);

        var document = AssDocument.Load(inputFilePath);
        // Dialogue lines are flattened into blocks, so the same batching and reading-speed code as
        // for .srt applies.
        var blocks = document.ToBlocks();

        if (blocks.Count == 0)
        {
            throw new InvalidOperationException(
                $"No dialogue line found in {Path.GetFileName(inputFilePath)}.");
        }

        if (document.DroppedTagLines > 0)
        {
            _logger.LogWarning(
                "{Count} line(s) carry formatting in the middle of the text (colours, karaoke): it cannot follow words that move in translation and is dropped from those lines. Italic, bold and underline are kept.",
                document.DroppedTagLines);
        }

        var extension = Path.GetExtension(inputFilePath);
        var outputFilePath = SubtitleFileNames.TranslationPath(inputFilePath, targetLang, extension);

        // If the output file holds the translation of another track,
        // writing here would destroy it
        var stackedPath = SubtitleFileNames.StackedTranslationPath(inputFilePath, targetLang, extension);

        // When the stacked path equals the normal one (compared case-insensitively) there is no
        // other name to switch to, so the file is overwritten after the backup below.
        if (!string.Equals(stackedPath, outputFilePath, StringComparison.OrdinalIgnoreCase)
            && File.Exists(outputFilePath)
            && !IsTranslationOf(TryLoadAssBlocks(outputFilePath), blocks))
        {
            _logger.LogInformation(
                "{Existing} already holds the translation of another subtitle track. Writing to {Output} instead.",
                Path.GetFileName(outputFilePath), Path.GetFileName(stackedPath));

            outputFilePath = stackedPath;
        }

        // Nothing is written until every batch is done, so this path has no partial output and no
        // resume.
        var translations = new List<string>(blocks.Count);
        var progress = new ConsoleProgress(_logger, "lines", blocks.Count, 0);

        for (int i = 0; i < blocks.Count; i += _batchSize)
        {
            ct.ThrowIfCancellationRequested();

            var batchBlocks = blocks.Skip(i).Take(_batchSize).ToList();

            var glossaryInstruction = glossary?.InstructionFor(batchBlocks.SelectMany(b => b.TextLines));

            translations.AddRange(await _translator.TranslateBatchAsync(batchBlocks, sourceLang, targetLang, ct, glossaryInstruction));

            progress.Report(Math.Min(i + _batchSize, blocks.Count));
        }

        progress.Complete();

        if (_readingSpeed.Check)
        {
            // Each translation is wrapped in a block with the source timing so ReadingSpeedChecker
            // can measure it.
            var translatedBlocks = blocks.Select((b, i) => new SubtitleBlock
            {
                Index = b.Index,
                Time = b.Time,
                TextLines = new List<string> { translations[i] }
            }).ToList();

            var checker = new ReadingSpeedChecker(_logger, _readingSpeed.MaxCharsPerSecond, _readingSpeed.CondenseSystemPrompt, _readingSpeed.CondenseInstruction);
            var slow = checker.FindSlowBlocks(translatedBlocks);

            if (_readingSpeed.Condense && slow.Count > 0)
            {
                // int.MaxValue is passed as the line length so condensed .ass text is not broken
                // to a width.
                await checker.CondenseAsync(_translator, translatedBlocks, slow, _batchSize, int.MaxValue, ct);

                for (int i = 0; i < translations.Count; i++)
                {
                    // Condensed text is copied back into translations, its lines joined with LF,
                    // because translations is what gets saved.
                    translations[i] = string.Join("\n", translatedBlocks[i].TextLines);
                }

                slow = checker.FindSlowBlocks(translatedBlocks);
            }

            checker.Report(translatedBlocks, slow, Path.GetFileName(outputFilePath));
        }

        // The backup is made just before saving, after all translation work has succeeded.
        SubtitleFileNames.BackUp(outputFilePath, _logger);

        await document.SaveTranslatedAsync(outputFilePath, translations, ct);

        _logger.LogInformation("Translation complete. Output: {File}", outputFilePath);

        return outputFilePath;
    }

    /// <summary>
    /// Any IOException or InvalidOperationException while loading yields an empty list rather than
    /// an error.
    /// </summary>
    private static List<SubtitleBlock> TryLoadAssBlocks(string path)
    {
        try
        {
            return AssDocument.Load(path).ToBlocks();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            return new List<SubtitleBlock>();
        }
    }

    private async Task CheckReadingSpeedAsync(string outputFilePath, CancellationToken ct)
    {
        if (!_readingSpeed.Check)
        {
            return;
        }

        try
        {
            // NullLogger keeps parse warnings about the file just written from being logged a
            // second time.
            var written = SrtParser.Parse(outputFilePath, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            var checker = new ReadingSpeedChecker(_logger, _readingSpeed.MaxCharsPerSecond, _readingSpeed.CondenseSystemPrompt, _readingSpeed.CondenseInstruction);
            var slow = checker.FindSlowBlocks(written);

            if (_readingSpeed.Condense && slow.Count > 0)
            {
                // CondenseAsync returns a count; the file is rewritten only when at least one
                // block changed.
                var condensed = await checker.CondenseAsync(_translator, written, slow, _batchSize, _maxLineLength, ct);

                if (condensed > 0)
                {
                    await SrtWriter.WriteAsync(outputFilePath, written, ct);
                }

                // Checked again so the report lists only the blocks that are still too fast after
                // condensing.
                slow = checker.FindSlowBlocks(written);
            }

            checker.Report(written, slow, Path.GetFileName(outputFilePath));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("The reading speed of {File} could not be checked: {Message}",
                Path.GetFileName(outputFilePath), ex.Message);
        }
    }

    /// <summary>
    /// Does this existing output file hold the translation of the given source?
    /// </summary>
    /// <remarks>
    /// An empty file counts as a match, a file with more blocks than the source
    /// does not; otherwise the timings of the first three blocks must be equal.
    /// </remarks>
    private static bool IsTranslationOf(List<SubtitleBlock> existing, List<SubtitleBlock> source)
    {
        if (existing.Count == 0)
        {
            return true;
        }

        if (existing.Count > source.Count)
        {
            return false;
        }

        // Only the first one to three timings are compared, trimmed and ordinal; an existing file
        // of two blocks compares both.
        var compare = Math.Min(existing.Count, 3);

        for (int i = 0; i < compare; i++)
        {
            var time = existing[i].Time.Trim();
            var expected = source[i].Time.Trim();

            if (!string.Equals(time, expected, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static bool PromptResume(int done, int total)
    {
        // ConsolePrompt.Prompt returning null is taken as no answer available, and the partial
        // translation is resumed.
        var answer = ConsolePrompt.Prompt($"Found a partial translation ({done}/{total} blocks). Resume? (Y/N) [Y]: ");

        if (answer == null)
        {
            Console.WriteLine();
            Console.WriteLine("No answer available on stdin: resuming the partial translation.");
            return true;
        }

        answer = answer.Trim();

        // An empty answer, or any answer not starting with n or N, means yes: "no" declines while
        // "x" resumes.
        return answer.Length == 0 || !answer.StartsWith("n", StringComparison.OrdinalIgnoreCase);
    }

    private void DisplayPromptInfo(string sourceName, string targetName)
    {
        if (_promptShown) return;
        _promptShown = true;

        // Both texts come from the translator, so the banner shows the prompts that are actually
        // sent.
        var systemPrompt = _translator.GetSystemPrompt(sourceName, targetName);
        var instructionPrompt = _translator.GetUserInstructionPrompt(sourceName, targetName);

        Console.WriteLine();
        Console.WriteLine("=== Translation Prompt ===");
        Console.WriteLine("System: " + systemPrompt);
        Console.WriteLine();
        Console.WriteLine("Instructions: " + instructionPrompt);
        Console.WriteLine();
        Console.WriteLine("NOTE: The translation is based on the prompt above. The AI will adapt idioms,");
        Console.WriteLine("humor, and cultural expressions naturally. If your content has a specific context");
        Console.WriteLine("(e.g. religious, medical, legal), you may want to adjust the prompts in appsettings.json");
        Console.WriteLine("to get more accurate results.");
        Console.WriteLine("===========================");
        Console.WriteLine();
    }
}
