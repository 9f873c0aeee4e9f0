using System.Net.Http;
using AiSrt.Helpers;
using AiSrt.Models;
using AiSrt.Services;
using AiSrt.Subtitles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AiSrt.Workflows
{
    /// <summary>
    /// Everything the translate and pipeline commands share: resolving the source language,
    /// choosing a provider (and creating the translator once, lazily), the yes/no cost prompt
    /// and the translate-one-file step itself.
    /// </summary>
    public sealed class TranslationSession : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IConfiguration _configuration;
        private readonly TranslationSettings _settings;
        private readonly CostEstimator _costs;

        private ProviderChoice _provider;
        /// <summary>
        /// The setup is created once and reused for every file, and a failed setup is remembered so
        /// later files fail fast instead of retrying.
        /// </summary>
        private TranslatorSetup? _setup;
        private TranslationService? _service;
        private bool _setupFailed;
        private bool _costConfirmedForAll;

        public TranslationSession(ILogger logger, IConfiguration configuration, TranslationSettings settings)
        {
            _logger = logger;
            _configuration = configuration;
            _settings = settings;
            _costs = new CostEstimator(configuration);
        }

        /// <summary>
        /// Translates one input into every target language. Returns one outcome per target.
        /// </summary>
        /// <param name="filePath">The input file (already restored if it was archived).</param>
        /// <param name="explicitSource">The source language from the command line, if any.</param>
        /// <param name="knownSource">The source language already known, e.g. the one inside an .ass file.</param>
        /// <param name="targets">The target languages to produce, one file each.</param>
        /// <param name="skipExisting">Whether to skip targets that already have a translation on disk.</param>
        public async Task<List<FileOutcome>> TranslateFileAsync(
            string filePath, string? explicitSource, string? knownSource, IReadOnlyList<string> targets, bool skipExisting)
        {
            // When no provider is usable, every target fails at once with the same note, so a
            // batch run keeps going and still reports each target.
            var backendFailure = EnsureSetup() ? null : "translation backend unavailable";
            if (backendFailure != null)
            {
                return targets.Select(t => new FileOutcome(filePath, "translate to " + t, OutcomeStatus.Failed, Detail: backendFailure)).ToList();
            }

            // A styled .ass input stays .ass, so both the skip check and the output use its own
            // extension; every other input is looked for and written as .srt.
            var keepAss = !_settings.ToSrt && SubtitlePaths.HasStyledFormat(filePath) && SubtitleFormats.FromPath(filePath) == SubtitleFormat.Ass;
            var glossaryPath = string.IsNullOrWhiteSpace(_settings.GlossaryPath) ? Glossary.FindDefault(filePath) : _settings.GlossaryPath;
            Glossary? glossary = glossaryPath == null ? null : Glossary.Load(glossaryPath, _logger);
            var outcomes = new List<FileOutcome>();

            // Work out which targets are already covered before doing anything expensive.
            var remaining = targets.Where(target =>
            {
                var existing = skipExisting ? FindExistingTranslation(filePath, target, keepAss ? Path.GetExtension(filePath) : ".srt") : null;
                if (existing == null)
                {
                    return true;
                }
                _logger.LogInformation("{File} is already translated to {Target} ({Existing}). Skipping.", Path.GetFileName(filePath), target, Path.GetFileName(existing));
                outcomes.Add(new FileOutcome(filePath, "translate to " + target, OutcomeStatus.Skipped, Detail: "already translated"));
                return false;
            }).ToList();
            if (remaining.Count == 0)
            {
                return outcomes;
            }

            // Any other text subtitle is converted to .srt by ffmpeg first, and that .srt is the
            // file handed to the service.
            var workingPath = filePath;
            if (!keepAss && InputFileClassifier.Classify(filePath) == InputFileKind.ConvertibleSubtitle)
            {
                var (exitCode, converted) = await MediaTools.ConvertSubtitleToSrtAsync(_logger, _configuration, filePath);
                if (converted == null)
                {
                    var status = exitCode == 2 ? OutcomeStatus.Cancelled : OutcomeStatus.Failed;
                    outcomes.AddRange(remaining.Select(t => new FileOutcome(filePath, "translate to " + t, status, Detail: "conversion to .srt failed")));
                    return outcomes;
                }
                workingPath = converted;
            }

            // Everything that follows is one unit of work for Ctrl+C.
            using var scope = new ConsoleCancellationScope(_logger, "translation");

            // Load the subtitles once, detect the source language once.
            List<SubtitleBlock> blocks;
            try
            {
                blocks = await SubtitleLoader.LoadBlocksAsync(workingPath, scope.Token);
            }
            catch (Exception ex) when (SubtitleLoader.IsSubtitleReadFailure(ex))
            {
                if (ex is not OperationCanceledException)
                {
                    _logger.LogError("{Message}", ex.Message);
                }
                foreach (var target in remaining)
                {
                    // A cancel during loading is caught here with the read failures and is
                    // recorded as failed with the note "cancelled".
                    outcomes.Add(new FileOutcome(filePath, "translate to " + target, OutcomeStatus.Failed, Detail: ex is OperationCanceledException ? "cancelled" : "unreadable"));
                }
                return outcomes;
            }

            // This never returns null, because the resolver falls back to a default language, so
            // the failure branch below is defensive.
            var source = await ResolveSourceAsync(filePath, explicitSource, knownSource, blocks, scope.Token);
            if (source == null)
            {
                foreach (var target in remaining)
                {
                    outcomes.Add(new FileOutcome(filePath, "translate to " + target, OutcomeStatus.Failed, Detail: "source language unknown"));
                }
                return outcomes;
            }

            foreach (var target in remaining)
            {
                // Only the user's Ctrl+C is checked between targets, so earlier results are kept
                // and the targets not started are recorded as cancelled.
                if (scope.Token.IsCancellationRequested)
                {
                    outcomes.Add(new FileOutcome(filePath, "translate to " + target, OutcomeStatus.Cancelled));
                    continue;
                }
                outcomes.Add(await TranslateOneAsync(filePath, workingPath, blocks, source, target, keepAss, glossary, scope));
            }

            return outcomes;
        }

        /// <summary>
        /// Translates one file into one target. <paramref name="inputPath"/> is the original
        /// (so the output keeps its name) and <paramref name="workingPath"/> the file actually
        /// handed to the service. Blocks come from the caller for the cost estimate.
        /// </summary>
        private async Task<FileOutcome> TranslateOneAsync(
            string inputPath, string workingPath, List<SubtitleBlock> blocks,
            string source, string target, bool keepAss, Glossary? glossary, ConsoleCancellationScope scope)
        {
            var step = "translate to " + target;
            // Same-language targets are skipped before the cost prompt, so no money is spent on
            // them.
            if (LanguageHelper.AreSame(source, target))
            {
                Console.WriteLine(Path.GetFileName(inputPath) + " is already in '" + source + "'. Skipping.");
                return new FileOutcome(inputPath, step, OutcomeStatus.Skipped, Detail: "already in " + source);
            }

            try
            {
                if (!ConfirmCost(blocks, source, target))
                {
                    return new FileOutcome(inputPath, step, OutcomeStatus.Skipped, Detail: "cost not confirmed");
                }

                scope.Token.ThrowIfCancellationRequested();
                // Usage is a running total for the whole session, so this file's share is the
                // difference between two snapshots.
                var before = _setup!.Translator.Usage.Snapshot();
                var produced = keepAss
                    ? await _service!.TranslateAssAsync(workingPath, source, target, scope.Token, glossary)
                    : await _service!.TranslateAsync(workingPath, source, target, scope.Token, glossary, inputPath);

                var after = _setup.Translator.Usage.Snapshot();
                _logger.LogInformation("Usage for this file: {Usage}",
                    _costs.Describe(_setup.Translator.ModelName, after.InputTokens - before.InputTokens, after.OutputTokens - before.OutputTokens));
                return new FileOutcome(inputPath, step, OutcomeStatus.Done, Output: produced, Language: LanguageHelper.Normalize(target));
            }
            catch (TranslationProviderException ex)
            {
                _logger.LogError("{Message}", ex.Message);
                return new FileOutcome(inputPath, step, OutcomeStatus.Failed, Detail: "provider error");
            }
            catch (OperationCanceledException) when (scope.IsUserCancelled)
            {
                _logger.LogWarning("Translation was cancelled by the user (Ctrl+C confirmed).");
                return new FileOutcome(inputPath, step, OutcomeStatus.Cancelled);
            }
            catch (OperationCanceledException ex)
            {
                // A request that times out behind the user's back is not a deliberate cancellation.
                _logger.LogError("Translation stopped: API request timed out or network failure ({Message}). Increase the provider " +
                    "RequestTimeoutMinutes or reduce its BatchSize in the configuration.", ex.Message);
                return new FileOutcome(inputPath, step, OutcomeStatus.Failed, Detail: "timeout");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError("File error: {Message}", ex.Message);
                return new FileOutcome(inputPath, step, OutcomeStatus.Failed, Detail: ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                // Our own validation errors.
                _logger.LogError("{Message}", ex.Message);
                return new FileOutcome(inputPath, step, OutcomeStatus.Failed, Detail: ex.Message);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "API request failed");
                return new FileOutcome(inputPath, step, OutcomeStatus.Failed, Detail: "API request failed");
            }
        }

        /// <summary>
        /// Works out the source language: the explicit one, a known one (e.g. from the .ass
        /// file's script info), a guess from the file name, the model asked to classify a
        /// sample of the text, or else the configured default.
        /// </summary>
        private async Task<string?> ResolveSourceAsync(string path, string? explicitSource, string? knownSource, IReadOnlyList<SubtitleBlock> blocks, CancellationToken ct)
        {
            if (explicitSource != null)
            {
                return LanguageHelper.Normalize(explicitSource);
            }

            // A known language that is not supported is ignored and detection moves on to the next
            // step.
            if (knownSource != null && LanguageHelper.IsSupported(knownSource))
            {
                return LanguageHelper.Normalize(knownSource);
            }

            if (SourceLanguageDetector.FromFileName(path) is { } fromName)
            {
                _logger.LogInformation("Source language '{Language}' taken from the file name (use -s to override).", fromName);
                return fromName;
            }

            if (_configuration.GetBool("Translation:DetectSourceLanguage", true))
            {
                try
                {
                    var detected = await SourceLanguageDetector.DetectAsync(
                        _setup!.Translator, blocks,
                        _configuration.GetPrompt("Prompts:LanguageDetectionSystemPrompt", "You identify the language of subtitle text. You answer with a language code only."),
                        _configuration.GetPrompt("Prompts:LanguageDetectionUserInstructionPrompt",
                            "What language is the text below written in? Reply with its two-letter ISO 639-1 code only (for example en, fr, es, pt, zh), then a line containing exactly ===END_BLOCK===."),
                        _logger, ct);
                    if (detected != null)
                    {
                        _logger.LogInformation("Source language detected: {Language} ({Name}). Use -s to override.", detected, LanguageHelper.GetLanguageName(detected));
                        return detected;
                    }
                }
                catch (Exception ex) when (ex is TranslationProviderException or HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    _logger.LogWarning("Language detection failed: {Message}", ex.Message);
                }
            }

            var fallback = _configuration["Translation:DefaultSourceLanguage"]?.Trim();
            // A missing, blank or unsupported default gives "en". For example, a setting of " xx "
            // that is unsupported still gives "en".
            var assumed = fallback is { Length: > 0 } && LanguageHelper.IsSupported(fallback) ? LanguageHelper.Normalize(fallback) : "en";
            _logger.LogWarning("The source language of {File} could not be determined: assuming '{Language}'. Use -s to set it.", Path.GetFileName(path), assumed);
            return assumed;
        }

        /// <summary>
        /// Local providers are free, so they go through silently. Remote ones are billed per
        /// token: show the estimate and ask, unless the estimate is small, the user passed
        /// -y, or there is nobody to ask.
        /// </summary>
        private bool ConfirmCost(IReadOnlyList<SubtitleBlock> blocks, string source, string target)
        {
            // Local providers skip the estimate entirely, so they log no usage or cost here.
            if (TranslatorFactory.IsLocal(_provider, _configuration))
            {
                return true;
            }

            var translator = _setup!.Translator;
            var sourceName = LanguageHelper.GetLanguageName(source) ?? source;
            var targetName = LanguageHelper.GetLanguageName(target) ?? target;
            // Prompt sizes are measured in characters and passed as a per-request overhead, since
            // the estimate depends on the batch size.
            var promptOverhead = translator.GetSystemPrompt(sourceName, targetName).Length +
                translator.GetUserInstructionPrompt(sourceName, targetName).Length;
            // Each block's lines are joined with spaces, so the estimate counts the same text that
            // is sent.
            var texts = blocks.Select(b => string.Join(" ", b.TextLines)).ToList();
            var (inputTokens, outputTokens) = CostEstimator.EstimateTokens(texts, _setup.BatchSize, promptOverhead);

            var cost = _costs.CostOf(translator.ModelName, inputTokens, outputTokens);
            if (cost == null)
            {
                // No price known for this model: still tell the user how much text is going out.
                _logger.LogInformation("Estimated usage: ~{Input:N0} input / ~{Output:N0} output tokens with {Model} (add it under \"Pricing\" in the configuration to see a cost).",
                    inputTokens, outputTokens, translator.ModelName);
                // With no known price the prompt can never be shown, even for a large job.
                return true;
            }

            _logger.LogInformation("Estimated cost: ≈ {Cost} ({Input:N0} input / {Output:N0} output tokens with {Model}).",
                CostEstimator.FormatCost(cost.Value), inputTokens, outputTokens, translator.ModelName);

            var threshold = _configuration.GetDouble("Translation:ConfirmCostAbove", 0.5);
            // A cost equal to the threshold is not asked about. With the default of 0.5, an
            // estimate of 0.5 goes through and 0.51 asks. With no console, the job proceeds
            // without asking.
            if (cost.Value <= threshold || _settings.AssumeYes || _costConfirmedForAll || !ConsolePrompt.IsInteractive)
            {
                return true;
            }

            var answer = ConsolePrompt.Prompt($"This translation should cost about {CostEstimator.FormatCost(cost.Value)}. Continue? (Y)es / (N)o / (A)ll [Y]: ")?.Trim();
            // An empty reply or end of input counts as yes, matching the [Y] default.
            if (string.IsNullOrEmpty(answer) || answer.StartsWith("y", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (answer.StartsWith("a", StringComparison.OrdinalIgnoreCase))
            {
                // "All" lasts for the rest of this session, so later files and targets are not
                // asked again.
                _costConfirmedForAll = true;
                return true;
            }

            Console.WriteLine("Skipped.");
            return false;
        }

        /// <summary>
        /// Creates the translator the first time anyone needs it. Returns <c>false</c> when
        /// there is no usable provider, so a batch run can keep going.
        /// </summary>
        private bool EnsureSetup()
        {
            if (_setup != null)
            {
                return true;
            }
            if (_setupFailed)
            {
                return false;
            }

            // The provider is resolved only once; a failure sets _setupFailed so later files
            // return at once.
            _provider = TranslatorFactory.Resolve(_settings.ProviderOverride, _configuration, _logger, "Translation:Provider");
            _setup = _provider == null ? null : TranslatorFactory.Create(_provider, _configuration, _logger, _settings.Biblical);
            if (_setup == null)
            {
                _setupFailed = true;
                return false;
            }

            var readingSpeed = new ReadingSpeedOptions(
                _configuration.GetBool("Translation:CheckReadingSpeed", true),
                _configuration.GetDouble("Translation:MaxCharsPerSecond", 20.0),
                _settings.Condense || _configuration.GetBool("Translation:Condense", false),
                _configuration.GetPrompt("Prompts:CondenseSystemPrompt",
                    "You are a professional subtitle editor. You condense subtitles so they can be read in the time they are displayed, keeping their meaning, tone and language. You never translate."),
                _configuration.GetPrompt("Prompts:CondenseUserInstructionPrompt",
                    "Each entry below starts with its maximum length in brackets, for example [42]. Rewrite each entry so it fits in that many characters: shorten wording, drop fillers and repetitions, keep names and the essential meaning. Keep the language of the entry. Do not output the bracketed number. Reply with one rewritten entry per input, in the same order, each followed by a line containing exactly ===END_BLOCK===."));
            _service = new TranslationService(_setup.Translator, _logger, _setup.BatchSize, _setup.MaxLineLength, readingSpeed);
            return true;
        }

        /// <summary>
        /// Returns the first existing translation of <paramref name="filePath"/> into <paramref name="target"/>
        /// among the candidate names, other than the file itself. <paramref name="extension"/> is the
        /// extension a new translation of this file would use.
        /// </summary>
        private static string? FindExistingTranslation(string filePath, string target, string extension)
        {
            var self = Path.GetFullPath(filePath);
            return SubtitleFileNames.TranslationCandidates(filePath, target, extension)
                .FirstOrDefault(c => File.Exists(c) && !string.Equals(c, self, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Logs the combined token usage/cost, if a translation actually ran. Called once at
        /// the end of a command.
        /// </summary>
        public void ReportTotals()
        {
            // A zero request count means nothing was sent, including runs where every target was
            // skipped.
            if (_setup == null || _setup.Translator.Usage.Requests == 0)
            {
                return;
            }

            var usage = _setup.Translator.Usage;
            _logger.LogInformation("Total usage with {Provider} ({Model}): {Usage}",
                _setup.Translator.ProviderName, _setup.Translator.ModelName,
                _costs.Describe(_setup.Translator.ModelName, usage.InputTokens, usage.OutputTokens, usage));
        }

        public void Dispose() => _setup?.Dispose();
    }
}
