/*
 * Transcribes a video's speech into an SRT file by driving two external tools: ffmpeg turns the
 * first audio track into a 16 kHz mono WAV, and whisper-cli turns that WAV into subtitles.
 * TranscribeVideoAsync runs the steps in order: make whisper-cli available (find it, or download
 * and unpack it), settle on a model file (the named one, a fitting one already on disk, or one
 * chosen and downloaded), extract the audio, run whisper, and rename the output after the spoken
 * language. The application directory is the shared store: archives are unpacked there, models are
 * downloaded there, and the model search scans it. English-only models are kept away from audio
 * that is not English.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AiSrt.Helpers;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

public partial class WhisperService
{
    private readonly ILogger _logger;
    /// <summary>
    /// CPU build URL, used when no CUDA URL is set or when no NVIDIA GPU answers.
    /// </summary>
    private readonly string _whisperDownloadUrl;
    /// <summary>
    /// An empty value skips GPU detection entirely, so nvidia-smi is never run.
    /// </summary>
    private readonly string _whisperCudaDownloadUrl;
    /// <summary>
    /// The model file name and "?download=true" are appended to this; an empty value makes any
    /// needed model download fail with an error.
    /// </summary>
    private readonly string _modelBaseUrl;
    /// <summary>
    /// Holds unpacked whisper files and downloaded models, and is the only place searched for
    /// models.
    /// </summary>
    private readonly string _appDirectory;

    private static bool IsWindows => OperatingSystem.IsWindows();
    /// <summary>
    /// The bare name serves both for the tool lookup and for checking that extraction produced the
    /// binary.
    /// </summary>
    private static string WhisperCliExe => IsWindows ? "whisper-cli.exe" : "whisper-cli";
    private static string FfmpegExe => IsWindows ? "ffmpeg.exe" : "ffmpeg";

    // whisper-cli reports, on stderr, which language it ended up detecting:
    //   whisper_full_with_state:   auto-detected language: en (p = 0.99)
    // The transcript is then named after it, so the file is self-describing regardless of what
    // audio_language was when the pipeline ran.
    [GeneratedRegex("auto-detected language:\\s*([A-Za-z]{2,3})", RegexOptions.IgnoreCase)]
    private static partial Regex DetectedLanguageRegex();

    /// <summary>
    /// The same string goes to whisper-cli as "-l", so "auto" also asks whisper itself to detect.
    /// </summary>
    public static bool IsAutoDetect(string audioLanguage) =>
        audioLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase);

    public WhisperService(ILogger logger, string whisperDownloadUrl,
        string whisperCudaDownloadUrl, string modelBaseUrl)
    {
        _logger = logger;
        _whisperDownloadUrl = whisperDownloadUrl;
        _whisperCudaDownloadUrl = whisperCudaDownloadUrl;
        _modelBaseUrl = modelBaseUrl;
        _appDirectory = AppContext.BaseDirectory;
    }

    /// <summary>
    /// Finds or downloads whisper-cli, extracts the audio from the video, runs it through
    /// whisper-cli against the chosen model, and returns the resulting SRT with its language.
    /// </summary>
    public async Task<ExtractedSubtitle> TranscribeVideoAsync(
        string videoPath, string? modelName, string audioLanguage, CancellationToken ct)
    {
        // Runs before the model step, so a missing whisper-cli with no download URL fails before
        // any model download starts.
        await EnsureWhisperAvailableAsync(ct);

        // English-only models (ggml-*.en.bin) cannot detect the spoken language, so an
        // "any language" request with such a model is transcribed as English.
        if (IsAutoDetect(audioLanguage) && modelName != null && IsEnglishOnlyModel(modelName))
        {
            _logger.LogInformation(
                "Model {Model} is English-only: transcribing in '{Language}' instead of detecting the spoken language.",
                modelName, "en");
            // The rewrite happens before EnsureModelAvailableAsync, so EnsureModelSpeaks accepts
            // the English-only model; whisper then gets "-l en" and the file is named ".en.srt".
            audioLanguage = "en";
        }

        string modelPath = await EnsureModelAvailableAsync(modelName, audioLanguage, ct);

        string videoDir = Path.GetDirectoryName(videoPath) ?? ".";
        string videoName = Path.GetFileNameWithoutExtension(videoPath);
        // Both temporaries sit beside the video: for /v/movie.mkv they are /v/movie_temp_audio.wav
        // and /v/movie.aisrt-transcribing.srt, since whisper appends ".srt" to the "-of" base.
        string tempWavPath = Path.Combine(videoDir, videoName + "_temp_audio.wav");
        string tempBasePath = Path.Combine(videoDir, videoName + ".aisrt-transcribing");
        string tempSrtPath = tempBasePath + ".srt";

        try
        {
            // A stale file from an earlier run would otherwise satisfy the File.Exists check below
            // even if whisper wrote nothing.
            TryDelete(tempSrtPath, "leftover transcript");
            await ExtractAudioAsync(videoPath, tempWavPath, ct);

            string? detectedLanguage = await RunWhisperAsync(
                modelPath, tempWavPath, tempBasePath, audioLanguage, ct);
            // whisper-cli can exit with 0 yet write no file; that case is caught here.
            if (!File.Exists(tempSrtPath))
            {
                throw new InvalidOperationException(
                    "Transcription failed, no output file generated. Check whisper-cli output above for details.");
            }

            // An empty transcript means no speech was found; it would hand the rest
            // of the pipeline a track with nothing to translate.
            if (new FileInfo(tempSrtPath).Length == 0)
            {
                throw new InvalidOperationException(
                    "No speech was detected in the audio: whisper produced an empty transcript. The track may be music or silence only.");
            }

            string spokenLanguage = ResolveSpokenLanguage(audioLanguage, detectedLanguage);

            // Name the transcript after what was actually said, so the file is correct
            // regardless of what audio_language was set when the pipeline ran.
            string namedPath = Path.Combine(videoDir, $"{videoName}.{spokenLanguage}.srt");
            string recoveredPath = Path.Combine(videoDir, $"{videoName}.{spokenLanguage}.recovered.srt");
            string finalPath = TryMove(tempSrtPath, namedPath) ? namedPath
                : TryMove(tempSrtPath, recoveredPath) ? recoveredPath
                : tempSrtPath;

            // Identity comparison works because finalPath is one of the three string instances
            // picked above, so it tells whether the first move succeeded.
            if (!ReferenceEquals(finalPath, namedPath))
            {
                _logger.LogWarning(
                    "The transcript could not be named {Target}; it is kept as {File}.",
                    Path.GetFileName(namedPath), Path.GetFileName(finalPath));
            }

            _logger.LogInformation("Transcription complete: {File}", Path.GetFileName(finalPath));
            return new ExtractedSubtitle { FilePath = finalPath, LanguageCode = spokenLanguage };
        }
        catch
        {
            // Any failure, cancellation included, removes the partial transcript, and the bare
            // throw keeps the original exception and stack.
            TryDelete(tempSrtPath, "partial transcript");
            throw;
        }
        finally
        {
            // The WAV is removed on success and on failure alike.
            if (File.Exists(tempWavPath))
                TryDelete(tempWavPath, "temporary audio file");
        }
    }

    /// <summary>
    /// When "auto" was passed, the language comes from whisper-cli itself. If it could not say,
    /// the transcript is named "und" rather than being called "en" because that was the default.
    /// </summary>
    private string ResolveSpokenLanguage(string audioLanguage, string? detectedLanguage)
    {
        // An explicit code is returned as given, without lowercasing or validation; a detected one
        // was already lowercased in RunWhisperAsync.
        if (!IsAutoDetect(audioLanguage)) return audioLanguage;
        if (detectedLanguage != null) return detectedLanguage;

        _logger.LogWarning(
            "whisper never reported the language it detected, so the transcript cannot be labelled. Naming it '{Unknown}' - re-run with --audio-language <code> to name it yourself.",
            "und");
        return "und";
    }

    /// <summary>
    /// Returns false instead of throwing only for I/O and access errors; other exceptions still
    /// reach the caller's catch, which deletes the temporary transcript.
    /// </summary>
    private bool TryMove(string sourcePath, string destinationPath)
    {
        try
        {
            File.Move(sourcePath, destinationPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not move {Source} to {Destination}: {Message}",
                Path.GetFileName(sourcePath), Path.GetFileName(destinationPath), ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A missing file is a silent no-op, and any delete failure is only logged, so cleanup never
    /// masks the exception that started it.
    /// </summary>
    private void TryDelete(string path, string description)
    {
        if (!File.Exists(path)) return;
        try
        {
            File.Delete(path);
            _logger.LogInformation("Cleaned up {Description}", description);
        }
        catch
        {
            _logger.LogWarning("Could not delete {Description}: {File}", description, path);
        }
    }

    /// <summary>
    /// When RuntimeTarget.Os is "Linux" the key is "Whisper:DownloadUrlLinux".
    /// </summary>
    public static string DownloadUrlKey =>
        $"Whisper:DownloadUrl{RuntimeTarget.Os}";

    /// <summary>
    /// Os values other than "Mac" and "Linux" get only the configuration hint.
    /// </summary>
    public static string InstallHint =>
        RuntimeTarget.Os switch
        {
            "Mac" => "whisper.cpp publishes no macOS command-line build (only an Apple xcframework). Install one with 'brew install whisper-cpp', or set \"" + DownloadUrlKey + "\" in appsettings.json.",
            "Linux" => "Install whisper-cli so it is on PATH, or set \"" + DownloadUrlKey + "\" in appsettings.json.",
            _ => "Set \"" + DownloadUrlKey + "\" in appsettings.json.",
        };

    /// <summary>
    /// The second lookup after the download turns DownloadWhisperAsync's mere warning about a
    /// missing binary into an error.
    /// </summary>
    private async Task EnsureWhisperAvailableAsync(CancellationToken ct)
    {
        string? whisperPath = FindWhisperExecutable();
        if (whisperPath != null)
        {
            _logger.LogInformation("whisper-cli found: {Path}", Path.GetFileName(whisperPath));
            return;
        }

        string? downloadUrl = await ResolveDownloadUrlAsync(ct);
        // Null and empty are treated alike, so a blank setting counts as no URL.
        if (string.IsNullOrEmpty(downloadUrl))
            throw new InvalidOperationException(
                $"whisper-cli not found and no download URL configured for this platform. {InstallHint}");

        _logger.LogInformation("whisper-cli not found, downloading...");
        await DownloadWhisperAsync(downloadUrl, ct);

        whisperPath = FindWhisperExecutable();
        if (whisperPath == null)
        {
            throw new InvalidOperationException(
                $"{WhisperCliExe} not found in the downloaded archive. The download URL may be incorrect or the archive structure has changed.");
        }

        _logger.LogInformation("whisper-cli ready: {File}", Path.GetFileName(whisperPath));
    }

    /// <summary>
    /// Picks between the plain and the CUDA build of whisper-cli: the CUDA build is only
    /// used when one is configured and an NVIDIA GPU is detected.
    /// </summary>
    private async Task<string?> ResolveDownloadUrlAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_whisperCudaDownloadUrl))
        {
            return _whisperDownloadUrl;
        }

        if (await DetectNvidiaGpuAsync(ct))
        {
            _logger.LogInformation("NVIDIA GPU detected, using CUDA build for GPU acceleration");
            return _whisperCudaDownloadUrl;
        }

        _logger.LogInformation("No NVIDIA GPU detected, using CPU build");
        return _whisperDownloadUrl;
    }

    /// <summary>
    /// Any exception from running nvidia-smi, including cancellation, yields false, which selects
    /// the CPU build.
    /// </summary>
    private async Task<bool> DetectNvidiaGpuAsync(CancellationToken ct)
    {
        try
        {
            var (output, _, code) = await ProcessRunner.RunAsync(
                IsWindows ? "nvidia-smi.exe" : "nvidia-smi",
                "--query-gpu=name --format=csv,noheader", ct);
            if (code == 0 && !string.IsNullOrWhiteSpace(output))
            {
                // nvidia-smi prints one name per line; only the first is logged.
                string gpu = output.Trim().Split('\n')[0].Trim();
                _logger.LogInformation("Found GPU: {Gpu}", gpu);
                return true;
            }
        }
        catch { }

        return false;
    }

    private async Task DownloadWhisperAsync(string downloadUrl, CancellationToken ct)
    {
        // The archive type comes only from the URL suffix; any other ending, including one
        // followed by a query string, is treated as zip.
        bool isTarGz = downloadUrl.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
            || downloadUrl.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);
        // The archive is kept in the application directory and deleted in the finally block
        // whether extraction succeeds or throws.
        string tempArchivePath = Path.Combine(_appDirectory, "whisper-download" + (isTarGz ? ".tar.gz" : ".zip"));

        try
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(10);

            _logger.LogInformation("Downloading whisper.cpp from {Url}...", downloadUrl);
            await using (var response = await httpClient.GetStreamAsync(downloadUrl, ct))
            {
                await using (var fileStream = File.Create(tempArchivePath))
                {
                    // The body is streamed straight to disk rather than held in memory.
                    await response.CopyToAsync(fileStream, ct);
                    await fileStream.FlushAsync(ct);
                }
            }

            _logger.LogInformation("Download complete, extracting whisper files...");

            if (isTarGz)
                await ExtractFromTarGzAsync(tempArchivePath, ct);
            else
                await ExtractFromZipAsync(tempArchivePath, ct);

            // Only a warning here; EnsureWhisperAvailableAsync raises the error when its second
            // lookup also fails.
            if (!File.Exists(Path.Combine(_appDirectory, WhisperCliExe)))
            {
                _logger.LogWarning("Could not find {Exe} in the archive", WhisperCliExe);
            }
        }
        finally
        {
            if (File.Exists(tempArchivePath))
            {
                try { File.Delete(tempArchivePath); } catch { }
            }
        }
    }

    /// <summary>
    /// Flattens the archive: each file entry, whatever its folder, is written to the application
    /// directory under its bare name, so later entries with the same name overwrite earlier ones.
    /// </summary>
    private async Task ExtractFromZipAsync(string archivePath, CancellationToken ct)
    {
        string deprecatedMain = IsWindows ? "main.exe" : "main";

        using var archive = ZipFile.OpenRead(archivePath);

        int extractedCount = 0;
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped.
            if (string.IsNullOrEmpty(entry.Name)) continue;

            string fileName = Path.GetFileName(entry.FullName);

            if (fileName.Equals(deprecatedMain, StringComparison.OrdinalIgnoreCase))
                continue;

            string destPath = Path.Combine(_appDirectory, fileName);
            entry.ExtractToFile(destPath, overwrite: true);
            extractedCount++;
            _logger.LogInformation("Extracted {File}", fileName);

            // On non-Windows, files without a dot are treated as executables: "whisper-cli" gets
            // chmod, while "libwhisper.so" keeps its mode.
            if (!IsWindows && !fileName.Contains('.'))
                await SetExecutePermissionAsync(destPath, ct);
        }
        _logger.LogInformation("{Count} file(s) extracted", extractedCount);
    }

    /// <summary>
    /// Unpacks a .tar.gz archive into the app directory with the system tar, dropping the
    /// archive's top-level directory and leaving out the deprecated main binary.
    /// </summary>
    private async Task ExtractFromTarGzAsync(string archivePath, CancellationToken ct)
    {
        // BaseDirectory ends with a separator; on Windows a backslash just before the closing
        // quote would be parsed as an escaped quote, so it is trimmed.
        string destination = _appDirectory.TrimEnd(Path.DirectorySeparatorChar);

        string args = $"--exclude=\"*/main\" -xzf \"{archivePath}\" -C \"{destination}\" --strip-components=1";

        (string output, string error, int exitCode) result;
        try
        {
            result = await ProcessRunner.RunAsync("tar", args, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                $"Could not run 'tar' to extract the whisper.cpp archive: {ex.Message}. " +
                "Install tar, or extract whisper-cli manually.", ex);
        }

        if (result.exitCode != 0)
        {
            throw new InvalidOperationException(
                $"tar extraction failed (exit code {result.exitCode}): {result.error}");
        }

        _logger.LogInformation("Archive extracted to {Dir}", _appDirectory);
    }

    private async Task<string> EnsureModelAvailableAsync(string? modelName, string audioLanguage,
        CancellationToken ct)
    {
        // Only an exact "en" counts as English: "auto" is treated as non-English, so English-only
        // models are passed over when the language is unknown.
        bool englishAudio = audioLanguage.Equals("en", StringComparison.OrdinalIgnoreCase);

        // A specific model was requested: it is used or downloaded, and a model that
        // cannot produce the wanted language is refused.
        string? requestedFile = modelName != null ? FileNameOf(modelName) : null;
        if (requestedFile != null)
        {
            // Checked before any disk lookup or download, so a refused model is never fetched.
            EnsureModelSpeaks(requestedFile, audioLanguage);
        }

        // A requested model must exist under its exact catalogue file name. Otherwise the first
        // fitting ggml-*.bin in directory enumeration order is taken, and that order is not
        // guaranteed.
        string? model = requestedFile != null ? FindNamedModel(requestedFile) : FindUsableModel(englishAudio);
        if (model != null)
        {
            _logger.LogInformation("Using model: {Model}", Path.GetFileName(model));
            return model;
        }

        // Reaching this point with non-English audio while ggml files exist means that
        // FindUsableModel rejected them all, so every model on disk is English-only.
        bool skippedEnglishOnly = requestedFile == null
            && !englishAudio
            && Directory.GetFiles(_appDirectory, "ggml-*.bin").Length > 0;

        string modelFileName = requestedFile
            ?? PromptModelSelection(audioLanguage, englishAudio, skippedEnglishOnly);

        // Checked after the prompt, which can wait on the user, and before the download starts.
        ct.ThrowIfCancellationRequested();

        if (string.IsNullOrEmpty(_modelBaseUrl))
            throw new InvalidOperationException(
                "No whisper model found and no model download URL configured. Download a model manually or set \"Whisper:ModelBaseUrl\" in appsettings.json.");

        if (modelName != null)
        {
            _logger.LogInformation("Model {Model} is not present and will be downloaded.", modelName);
        }

        await DownloadModelAsync(modelFileName, ct);
        model = Path.Combine(_appDirectory, modelFileName);
        // The existence check guards the path handed to whisper-cli.
        return File.Exists(model)
            ? model
            : throw new InvalidOperationException("Model download failed. File not found: " + modelFileName);
    }

    /// <summary>
    /// Nothing usable is on disk. An interactive run asks which model to download; an
    /// unattended one cannot, so it takes the first candidate and says how to choose another.
    /// </summary>
    private static string PromptModelSelection(string audioLanguage, bool englishAudio, bool skippedEnglishOnly)
    {
        // For English audio the list is the full catalogue, so the default is "base.en". Otherwise
        // the three ".en" entries are removed, leaving base, small, medium and large-v3 with
        // "base" as the default. Neither list is empty, so candidates[0] is valid.
        var candidates = AvailableModels
            .Where(m => englishAudio || !IsEnglishOnlyFile(m.FileName))
            .ToList();

        string reason = skippedEnglishOnly
            ? $"The Whisper model(s) already downloaded are English-only and cannot transcribe {DescribeAudio(audioLanguage)}."
            : "No Whisper model found.";

        if (!ConsolePrompt.IsInteractive)
        {
            Console.WriteLine(reason + " No answer available on stdin: downloading " + candidates[0].Name +
                              ". Use --model to choose one.");
            return candidates[0].FileName;
        }

        Console.WriteLine();
        Console.WriteLine(reason + " Select a model to download:");
        for (int i = 0; i < candidates.Count; i++)
        {
            var (name, _, size, description) = candidates[i];
            Console.WriteLine($"  {i + 1}. {name,-12} ({size}) - {description}");
        }

        // A null answer means stdin gave nothing; it falls through to the default below.
        string? input = ConsolePrompt.Prompt($"Select (1-{candidates.Count}) [default: 1]: ")?.Trim();
        if (input == null)
        {
            Console.WriteLine("No answer available on stdin: using " + candidates[0].Name +
                              ". Use --model to choose one.");
        }

        // Empty, non-numeric or out-of-range input becomes 1. With the four multilingual
        // candidates, "3" picks medium and "7" picks base.
        if (string.IsNullOrEmpty(input) || !int.TryParse(input, out int choice) ||
            choice < 1 || choice > candidates.Count)
        {
            choice = 1;
        }

        var selected = candidates[choice - 1];
        Console.WriteLine("Selected: " + selected.FileName);
        Console.WriteLine();
        return selected.FileName;
    }

    /// <summary>
    /// Refuses an English-only model for audio that is not English.
    /// </summary>
    private static void EnsureModelSpeaks(string modelFileName, string audioLanguage)
    {
        // Passes for English audio or any multilingual model. "auto" with an English-only model
        // would throw, but TranscribeVideoAsync has already rewritten that case to "en".
        if (audioLanguage.Equals("en", StringComparison.OrdinalIgnoreCase) ||
            !IsEnglishOnlyFile(modelFileName))
        {
            return;
        }

        throw new InvalidOperationException(
            $"Cannot transcribe {DescribeAudio(audioLanguage)}: the model {modelFileName} is English-only. " +
            $"Use --model with one of: {MultilingualModels}.");
    }

    private static string DescribeAudio(string audioLanguage) =>
        IsAutoDetect(audioLanguage) ? "audio in an undetermined language" : $"'{audioLanguage}' audio";

    /// <summary>
    /// "ggml-base.en.bin" becomes "ggml-base.en" and matches the ".en" ending; "ggml-large-v3.bin"
    /// matches neither test. A name like "ggml-small.en-q5.bin" counts through the ".en-" test.
    /// </summary>
    private static bool IsEnglishOnlyFile(string modelFileName)
    {
        string name = Path.GetFileNameWithoutExtension(modelFileName);
        return name.EndsWith(".en", StringComparison.OrdinalIgnoreCase) ||
               name.Contains(".en-", StringComparison.OrdinalIgnoreCase);
    }

    private async Task DownloadModelAsync(string modelFileName, CancellationToken ct)
    {
        string outputPath = Path.Combine(_appDirectory, modelFileName);
        string downloadUrl = $"{_modelBaseUrl}/{modelFileName}?download=true";

        try
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(30);

            _logger.LogInformation("Downloading model {Model} from Hugging Face...", modelFileName);
            _logger.LogInformation("This may take a while depending on model size and connection speed.");

            // ResponseHeadersRead lets the body stream in chunks, and EnsureSuccessStatusCode
            // throws on a non-success status, which the catch turns into removal of any partial
            // file.
            using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            long? totalBytes = response.Content.Headers.ContentLength;
            using var contentStream = await response.Content.ReadAsStreamAsync(ct);
            // File.Create truncates an existing file. The using declarations close it on leaving
            // the try block, before the catch tries to delete it.
            using var fileStream = File.Create(outputPath);

            var buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;
            int lastPercent = -1;

            while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalRead += bytesRead;

                // Without a Content-Length header no progress is logged, only the final size.
                if (totalBytes != null && totalBytes > 0)
                {
                    // Integer division truncates, so 15 MB of 150 MB logs 10%. Each multiple of
                    // ten is logged once, and a multiple skipped when a single read crosses it is
                    // not logged at all.
                    int percent = (int)(totalRead * 100 / totalBytes.Value);
                    if (percent != lastPercent && percent % 10 == 0)
                    {
                        lastPercent = percent;
                        _logger.LogInformation("Download progress: {Percent}% ({Downloaded:F1} MB / {Total:F1} MB)",
                            percent, totalRead / 1_048_576.0, totalBytes.Value / 1_048_576.0);
                    }
                }
            }

            await fileStream.FlushAsync(ct);
            _logger.LogInformation("Model downloaded: {File} ({Size:F1} MB)", modelFileName, totalRead / 1_048_576.0);
        }
        catch
        {
            if (File.Exists(outputPath))
            {
                try { File.Delete(outputPath); } catch { }
            }
            throw;
        }
    }

    private async Task ExtractAudioAsync(string videoPath, string outputWavPath, CancellationToken ct)
    {
        string? ffmpegPath = ToolLocator.Find(FfmpegExe);
        if (ffmpegPath == null)
        {
            throw new InvalidOperationException($"{FfmpegExe} not found. Ensure ffmpeg is available before transcription.");
        }

        _logger.LogInformation("Extracting audio from {File}...", Path.GetFileName(videoPath));

        // -y overwrites a stale WAV. The output is only the first audio stream, as 16-bit PCM at
        // 16 kHz in mono, the input format whisper.cpp works with.
        string arguments = $"-y -i \"{videoPath}\" " +
                           $"-map 0:a:0 " +
                           $"-acodec pcm_s16le " +
                           $"-ar 16000 " +
                           $"-ac 1 " +
                           $"\"{outputWavPath}\"";

        var (_, error, exitCode) = await ProcessRunner.RunAsync(ffmpegPath, arguments, ct);

        if (exitCode != 0)
        {
            // These two ffmpeg messages mean the input has no audio stream, so they get a specific
            // error instead of the generic exit-code one.
            if (error.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase) ||
                error.Contains("Stream map '0:a:0' matches no streams", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("No audio track found in the video file.");
            }

            _logger.LogError("ffmpeg audio extraction failed (exit code {Code}): {Error}", exitCode, error);
            throw new InvalidOperationException($"ffmpeg audio extraction failed with exit code {exitCode}");
        }

        _logger.LogInformation("Audio extracted: {File}", Path.GetFileName(outputWavPath));
    }

    private async Task<string?> RunWhisperAsync(string modelPath, string audioPath, string outputBasePath,
        string audioLanguage, CancellationToken ct)
    {
        // Looked up again rather than passed in, so the path is the one ToolLocator reports at run
        // time.
        string? whisperPath = FindWhisperExecutable();
        if (whisperPath == null)
        {
            throw new InvalidOperationException("whisper-cli executable not found.");
        }

        _logger.LogInformation("Starting transcription with whisper-cli...");
        _logger.LogInformation("Model: {Model}", Path.GetFileName(modelPath));
        _logger.LogInformation("Please wait, this may take several minutes...");

        // -sns: drop non-speech tokens such as [MUSIC], which otherwise travel through the
        // whole pipeline and surface as untranslatable "[MUSIC]" subtitle cues.
        string arguments = $"-m \"{modelPath}\" -f \"{audioPath}\" -osrt -of \"{outputBasePath}\" -l {audioLanguage} -sns";
        _logger.LogInformation("Command: {Exe} {Args}", Path.GetFileName(whisperPath), arguments);

        // whisper.cpp reports the detected language in its live output.
        string? detectedLanguage = null;
        // The callback can be invoked for many lines; only the first match counts.
        int exitCode = await ProcessRunner.RunWithLiveOutputAsync(whisperPath, arguments, ct, line =>
        {
            if (detectedLanguage != null) return;

            Match match = DetectedLanguageRegex().Match(line);
            if (!match.Success) return;

            // Captures two or three letters and lowercases them, so "EN" in the output names the
            // file ".en.srt".
            string language = match.Groups[1].Value.ToLowerInvariant();
            // CompareExchange sets the value only while it is still null, so even concurrent
            // callbacks log and keep a single language.
            if (Interlocked.CompareExchange(ref detectedLanguage, language, comparand: null) is null)
            {
                _logger.LogInformation(
                    "Detected spoken language: '{Language}'. Use --audio-language to impose another one.",
                    language);
            }
        });

        if (exitCode != 0)
        {
            throw new InvalidOperationException($"whisper-cli failed with exit code {exitCode}. See output above for details.");
        }

        // Volatile.Read makes the value written inside the callback visible here; null means no
        // line matched.
        return Volatile.Read(ref detectedLanguage);
    }

    private static async Task SetExecutePermissionAsync(string filePath, CancellationToken ct)
    {
        if (!File.Exists(filePath)) return;

        // Zip archives do not reliably carry the Unix execute bit, so the extracted
        // binaries must be flipped back on explicitly before the OS will launch them.
        var (_, error, exitCode) = await ProcessRunner.RunAsync("chmod", $"+x \"{filePath}\"", ct);
        if (exitCode != 0)
        {
            Console.Error.WriteLine($"Warning: could not set execute permission on {Path.GetFileName(filePath)}");
        }
    }

    public static bool IsWhisperCliInstalled() => FindWhisperExecutable() != null;

    private static string? FindWhisperExecutable() => ToolLocator.Find(WhisperCliExe);

    // The model catalogue. ggml-*.en.bin models are English-only, ggml-*.bin models are
    // multilingual. Names are what --model accepts, and what the model prompt lists.
    private static readonly (string Name, string FileName, string Size, string Description)[] AvailableModels =
    [
        ("base.en", "ggml-base.en.bin", "~150 MB", "Fast, good for clear English audio"),
        ("small.en", "ggml-small.en.bin", "~500 MB", "Better accuracy, moderate speed"),
        ("medium.en", "ggml-medium.en.bin", "~1.5 GB", "High accuracy, slower"),
        ("base", "ggml-base.bin", "~150 MB", "Fast, any supported language"),
        ("small", "ggml-small.bin", "~500 MB", "Better accuracy, any language"),
        ("medium", "ggml-medium.bin", "~1.5 GB", "High accuracy, any language"),
        ("large-v3", "ggml-large-v3.bin", "~3.0 GB", "Best accuracy, slowest, any language"),
    ];

    public static string SupportedModels => string.Join(", ", AvailableModels.Select(m => m.Name));

    /// <summary>
    /// Trims and ignores case; a null name never matches, so it gives false.
    /// </summary>
    public static bool IsKnownModel(string? name) =>
        AvailableModels.Any(m => string.Equals(m.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws for a name missing from the catalogue, through FileNameOf.
    /// </summary>
    public static bool IsEnglishOnlyModel(string name) => IsEnglishOnlyFile(FileNameOf(name));

    public static string MultilingualModels =>
        string.Join(", ", AvailableModels.Where(m => !IsEnglishOnlyFile(m.FileName)).Select(m => m.Name));

    /// <summary>
    /// With no match, FirstOrDefault returns the default tuple, whose FileName is null, which
    /// triggers the throw.
    /// </summary>
    private static string FileNameOf(string name) =>
        AvailableModels.FirstOrDefault(m => string.Equals(m.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
            .FileName
        ?? throw new InvalidOperationException(
            $"Unknown whisper model \"{name}\". Supported models: {SupportedModels}.");

    /// <summary>A model the user asked for by name, if it is already where whisper can find it.</summary>
    private string? FindNamedModel(string fileName)
    {
        // Only the application directory is checked; a different model file already on disk is not
        // substituted.
        string path = Path.Combine(_appDirectory, fileName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Reuses a model already on disk that can transcribe the requested language.
    /// </summary>
    private string? FindUsableModel(bool englishAudio)
    {
        // Returns the first file that fits in enumeration order; when the audio is not English,
        // files ending in ".en.bin" are skipped.
        foreach (string file in Directory.GetFiles(_appDirectory, "ggml-*.bin"))
        {
            if (englishAudio || !IsEnglishOnlyFile(Path.GetFileName(file)))
            {
                return file;
            }
        }

        return null;
    }
}
