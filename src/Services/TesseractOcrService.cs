/*
 * Runs the tesseract command-line tool as the OCR engine for subtitle images. EnsureAvailableAsync
 * looks up the executable with ToolLocator, also checking the Windows install folders. If the tool
 * is missing and a download URL is configured, it downloads and unpacks an archive into the
 * application directory. It then fetches the language's traineddata file into a tessdata folder
 * there. RecognizeAsync never downloads anything, so EnsureAvailableAsync has to run first.
 * RecognizeAsync passes a list of images to one tesseract run, splits the output on form feeds,
 * and reruns each image on its own when the page count does not match the image count.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using AiSrt.Helpers;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

public sealed class TesseractOcrService : ISubtitleOcrEngine
{
    private readonly ILogger _logger;
    private readonly string _downloadUrl;
    private readonly string _tessdataBaseUrl;
    /// <summary>
    /// Always within 0-13 once the constructor has run, because it goes through ClampPageSegMode.
    /// </summary>
    private readonly int _pageSegMode;
    private readonly string _appDirectory;

    // tesseract only accepts page segmentation modes 0-13.
    private static int ClampPageSegMode(ILogger logger, int configured)
    {
        // For example, 3 is kept as it is, while -1 or 20 logs a warning and falls back to 6.
        if (configured is >= 0 and <= 13)
            return configured;

        logger.LogWarning(
            "\"Ocr:PageSegMode\" is {Configured}, outside the range tesseract accepts (0-{Max}); using {Used} instead.",
            configured, 13, 6);
        return 6;
    }

    /// <summary>
    /// Under the same application directory that the downloaded tesseract files are unpacked into.
    /// </summary>
    private string TessdataDirectory => Path.Combine(_appDirectory, "tessdata");

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private static string TesseractExe => IsWindows ? "tesseract.exe" : "tesseract";

    private static string? FindTesseract() => ToolLocator.Find(TesseractExe, WindowsInstallDirectories);

    // Where the Windows installer puts the tool.
    private static string[] WindowsInstallDirectories
    {
        get
        {
            // Off Windows no extra directories are passed, so FindTesseract relies on
            // ToolLocator's own lookup alone.
            if (!IsWindows)
                return [];

            return
            [
                // x64 installs.
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tesseract-OCR"),

                // 32-bit installs.
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tesseract-OCR"),

                // Per-user installs.
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Tesseract-OCR"),
            ];
        }
    }

    /// <summary>The <c>appsettings.json</c> key overriding the download link for the current platform.</summary>
    public static string DownloadUrlKey => "Ocr:DownloadUrl" + RuntimeTarget.Os;

    /// <summary>The "install it yourself" suffix for the current operating system.</summary>
    public static string InstallHint
    {
        get
        {
            var configHint = $"set \"{DownloadUrlKey}\" in appsettings.json";
            // The key depends on RuntimeTarget.Os, so on "Mac" it is "Ocr:DownloadUrlMac". Any
            // value other than "Mac" or "Linux" gets the winget hint.
            return RuntimeTarget.Os switch
            {
                "Mac" => $"Install it with 'brew install tesseract', or {configHint}.",
                "Linux" => $"Install it with 'sudo apt install tesseract-ocr', or {configHint}.",
                _ => $"Install it with 'winget install tesseract-ocr.tesseract', or {configHint}.",
            };
        }
    }

    public TesseractOcrService(ILogger logger, string downloadUrl, string tessdataBaseUrl, int pageSegMode)
    {
        _logger = logger;
        _downloadUrl = downloadUrl;
        _tessdataBaseUrl = string.IsNullOrWhiteSpace(tessdataBaseUrl)
            ? "https://raw.githubusercontent.com/tesseract-ocr/tessdata_fast/main"
            : tessdataBaseUrl.Trim().TrimEnd('/');
        _pageSegMode = ClampPageSegMode(logger, pageSegMode);
        _appDirectory = AppContext.BaseDirectory;
    }

    string ISubtitleOcrEngine.Name => "tesseract";
    /// <summary>
    /// Fixed answers to the engine interface. Upscale hands back the configured factor unchanged.
    /// </summary>
    bool ISubtitleOcrEngine.UsesPng => false;
    bool ISubtitleOcrEngine.AcceptsAnyLanguage => false;
    bool ISubtitleOcrEngine.BenefitsFromProofreading => true;
    int ISubtitleOcrEngine.Upscale(int configured) => configured;

    /// <summary>
    /// A language without a TesseractCode fails here, before any lookup or download starts.
    /// </summary>
    Task ISubtitleOcrEngine.EnsureAvailableAsync(OcrLanguage language, CancellationToken ct) =>
        EnsureAvailableAsync(language.TesseractCode
            ?? throw new InvalidOperationException($"tesseract has no data for '{language.Iso1}'."), ct);

    Task<IReadOnlyList<string>> ISubtitleOcrEngine.RecognizeAsync(
        IReadOnlyList<string> imagePaths, OcrLanguage language, CancellationToken ct) =>
        RecognizeAsync(imagePaths, language.TesseractCode
            ?? throw new InvalidOperationException($"tesseract has no data for '{language.Iso1}'."), ct);

    public async Task EnsureAvailableAsync(string tesseractLanguage, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tesseractLanguage);

        // The download happens only when this lookup fails. The lookup is repeated after
        // extraction, and a second miss produces an error blaming the URL or the archive layout.
        var exePath = FindTesseract();
        if (exePath is null)
        {
            if (string.IsNullOrWhiteSpace(_downloadUrl))
                throw new InvalidOperationException(
                    $"{TesseractExe} not found and no download URL configured for this platform. {InstallHint}");

            _logger.LogInformation("tesseract not found, downloading...");
            await DownloadTesseractAsync(_downloadUrl.Trim(), ct);
            exePath = FindTesseract();

            if (exePath is null)
                throw new InvalidOperationException(
                    $"{TesseractExe} not found in the downloaded archive. " +
                    $"The download URL may be incorrect or the archive structure has changed. {InstallHint}");
        }

        _logger.LogInformation("tesseract found: {Path}", exePath);

        // The language data is checked on every call, even when the executable was already
        // installed.
        await EnsureLanguageDataAsync(tesseractLanguage, ct);
    }

    public async Task<IReadOnlyList<string>> RecognizeAsync(
        IReadOnlyList<string> imagePaths,
        string tesseractLanguage,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(imagePaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(tesseractLanguage);

        // An empty batch returns an empty list without creating a work directory or starting
        // tesseract.
        if (imagePaths.Count == 0)
            return [];

        // There is no download on this path, so a missing tool is an immediate error.
        var exePath = FindTesseract()
            ?? throw new InvalidOperationException($"{TesseractExe} not found. {InstallHint}");

        // A fresh directory for this run, removed again afterwards.
        var workDirectory = Path.Combine(Path.GetTempPath(), $"aisrt-ocr-{Guid.NewGuid():N}");
        // The GUID name keeps concurrent runs from sharing or deleting each other's files.
        Directory.CreateDirectory(workDirectory);

        try
        {
            var listPath = Path.Combine(workDirectory, "images.txt");
            // Full paths let tesseract find the images regardless of its working directory.
            // Writing UTF-8 without a BOM keeps a byte-order mark from being glued onto the first
            // path.
            await File.WriteAllLinesAsync(listPath, imagePaths.Select(Path.GetFullPath), new UTF8Encoding(false), ct);

            _logger.LogInformation(
                "Running OCR on {Count} subtitle image(s) in '{Language}'...",
                imagePaths.Count,
                tesseractLanguage);

            // Hand tesseract a *list* of images: it reads the whole batch in one run and returns
            // one "page" per image, separated by form feeds. Those separators are not reliable, so
            // the reply is only accepted if it names exactly one page per image...
            var pages = await RunTesseractAsync(exePath, listPath, Path.Combine(workDirectory, "pages"), tesseractLanguage, ct);

            // When the counts match, page i is taken as the text of image i.
            if (pages.Count == imagePaths.Count)
                return pages;

            // ...and otherwise every image goes through tesseract on its own, so a missing or spurious
            // page can never shift a line of text onto the wrong subtitle.
            _logger.LogWarning(
                "tesseract returned {Pages} page(s) for {Images} image(s): reading them one at a time so every text stays with its own subtitle.",
                pages.Count,
                imagePaths.Count);

            // The awaited return stays inside the try, so the work directory is removed only after
            // the fallback has finished.
            return await RecognizeOneByOneAsync(exePath, imagePaths, tesseractLanguage, workDirectory, ct);
        }
        finally
        {
            // Runs on success, on the fallback and on exceptions alike.
            OcrWorkDirectory.TryDelete(workDirectory, _logger);
        }
    }

    private async Task<IReadOnlyList<string>> RecognizeOneByOneAsync(
        string exePath,
        IReadOnlyList<string> imagePaths,
        string tesseractLanguage,
        string workDirectory,
        CancellationToken ct)
    {
        // Each image gets its own output base (page-0, page-1, …), so no run overwrites another's
        // text file.
        var texts = new List<string>(imagePaths.Count);
        for (var i = 0; i < imagePaths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var pages = await RunTesseractAsync(exePath, Path.GetFullPath(imagePaths[i]), Path.Combine(workDirectory, $"page-{i}"), tesseractLanguage, ct);
            // Whatever pages one image yields are joined with newlines. Zero pages give an empty
            // string, so the result keeps exactly one entry per image.
            texts.Add(string.Join('\n', pages));
        }

        return texts;
    }

    private async Task<IReadOnlyList<string>> RunTesseractAsync(
        string exePath,
        string input,
        string outputBase,
        string tesseractLanguage,
        CancellationToken ct)
    {
        // --tessdata-dir is given explicitly so tesseract uses the language data next to the application.
        var arguments =
            $"\"{input}\" \"{outputBase}\" --tessdata-dir \"{TessdataDirectory}\" " +
            $"-l {tesseractLanguage} --psm {_pageSegMode}";

        // The output base has no extension because tesseract appends ".txt" itself. A non-zero
        // exit code becomes an exception carrying tesseract's stderr.
        var (stdout, stderr, exitCode) = await ProcessRunner.RunAsync(exePath, arguments, ct);

        if (exitCode != 0)
            throw new InvalidOperationException($"tesseract failed with exit code {exitCode}: {stderr.Trim()}");

        var resultPath = outputBase + ".txt";
        // A zero exit code alone is not accepted; the text file has to exist too.
        if (!File.Exists(resultPath))
            throw new InvalidOperationException(
                $"tesseract reported success but wrote no text file ({Path.GetFileName(resultPath)}). {stderr.Trim()}");

        return SplitPages(await File.ReadAllTextAsync(resultPath, new UTF8Encoding(false), ct));
    }

    private static List<string> SplitPages(string text)
    {
        // Example: "Hello   world\n\nBye\f" splits into "Hello   world\n\nBye" and "". Cleaning
        // gives "Hello world\nBye" and "", and the trailing empty piece is removed, leaving one
        // page. Empty pages in the middle are kept, so they still count toward the page-image
        // match.
        var pages = text.Split('\f').Select(CleanPage).ToList();

        // tesseract ends its pages with a form feed, which leaves an empty piece at the end.
        if (pages.Count > 0 && pages[^1].Length == 0)
            pages.RemoveAt(pages.Count - 1);

        return pages;
    }

    /// <summary>Collapses the whitespace within each line and drops empty lines.</summary>
    private static string CleanPage(string page) =>
        string.Join('\n', page
            .Split('\n')
            .Select(line => string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .Where(line => line.Length > 0));

    private async Task EnsureLanguageDataAsync(string tesseractLanguage, CancellationToken ct)
    {
        var fileName = $"{tesseractLanguage}.traineddata";
        var destination = Path.Combine(TessdataDirectory, fileName);
        // Any existing file counts as present; its size or content is not checked. A failed
        // download deletes its partial file below, so a later call tries again.
        if (File.Exists(destination))
            return;

        Directory.CreateDirectory(TessdataDirectory);
        var url = $"{_tessdataBaseUrl}/{fileName}";

        _logger.LogInformation("Downloading the OCR language data for '{Language}'...", tesseractLanguage);

        try
        {
            // A new client per download with a ten-minute timeout, disposed when the method ends.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            await using var responseStream = await httpClient.GetStreamAsync(url, ct);
            await using var fileStream = File.Create(destination);
            await responseStream.CopyToAsync(fileStream, ct);
            await fileStream.FlushAsync(ct);

            _logger.LogInformation("OCR language data ready: {File}", fileName);
        }
        catch (Exception ex)
        {
            // The partial file is deleted on every failure, cancellation included. Cancellation is
            // then rethrown as it is, while other errors are wrapped with instructions for a
            // manual download.
            TryDelete(destination, "partial OCR language data");

            if (ex is OperationCanceledException)
                throw;

            throw new InvalidOperationException(
                $"Could not download the OCR language data for '{tesseractLanguage}' from {url}: {ex.Message}. " +
                $"Download {fileName} manually into '{TessdataDirectory}', or set \"Ocr:TessdataBaseUrl\" in appsettings.json.",
                ex);
        }
    }

    private async Task DownloadTesseractAsync(string downloadUrl, CancellationToken ct)
    {
        // The archive type is decided by the URL suffix alone. Anything that is not .tar.gz or
        // .tgz is treated as a zip.
        var isTarGz = downloadUrl.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
                      || downloadUrl.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);
        // This fixed name sits in the application directory and is deleted in the finally block,
        // whether or not extraction worked.
        var tempArchivePath = Path.Combine(_appDirectory, "tesseract-download" + (isTarGz ? ".tar.gz" : ".zip"));

        try
        {
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

            _logger.LogInformation("Downloading tesseract from {Url}...", downloadUrl);

            await using var responseStream = await httpClient.GetStreamAsync(downloadUrl, ct);
            // The archive is closed before it is extracted: File.Create holds it exclusively.
            await using (var fileStream = File.Create(tempArchivePath))
            {
                await responseStream.CopyToAsync(fileStream, ct);
                await fileStream.FlushAsync(ct);
            }

            _logger.LogInformation("Download complete, extracting tesseract files...");

            if (isTarGz)
                await ExtractFromTarGzAsync(tempArchivePath, ct);
            else
                ExtractFromZip(tempArchivePath);
        }
        finally
        {
            if (File.Exists(tempArchivePath))
            {
                try { File.Delete(tempArchivePath); } catch { /* non-fatal */ }
            }
        }
    }

    private void ExtractFromZip(string archivePath)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var extractedCount = 0;

        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and produce no file.
            if (string.IsNullOrEmpty(entry.Name))
                continue;

            // The archive is flattened. Each file lands directly in the application directory
            // under its own name and overwrites any existing file, so two entries with the same
            // name leave only the later one.
            entry.ExtractToFile(Path.Combine(_appDirectory, Path.GetFileName(entry.FullName)), true);
            extractedCount++;
        }

        _logger.LogInformation("{Count} file(s) extracted", extractedCount);
    }

    private async Task ExtractFromTarGzAsync(string archivePath, CancellationToken ct)
    {
        // --strip-components=1 drops the archive's top-level folder.
        var destination = _appDirectory.TrimEnd(Path.DirectorySeparatorChar);

        (string stdout, string stderr, int exitCode) result;
        try
        {
            // tar runs as an external process. If it cannot be started, the error is wrapped with
            // the install hint, while cancellation passes through unwrapped.
            result = await ProcessRunner.RunAsync(
                "tar",
                $"-xzf \"{archivePath}\" -C \"{destination}\" --strip-components=1",
                ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                $"Could not run 'tar' to extract the tesseract archive: {ex.Message}. {InstallHint}",
                ex);
        }

        // tar's stderr is included so a bad archive or destination shows up in the message.
        if (result.exitCode != 0)
            throw new InvalidOperationException($"tar extraction failed (exit code {result.exitCode}): {result.stderr}");

        _logger.LogInformation("Archive extracted to {Dir}", _appDirectory);
    }

    private void TryDelete(string path, string description)
    {
        // A missing file is not an error, and a failed delete is only logged, never thrown.
        if (!File.Exists(path))
            return;

        try
        {
            File.Delete(path);
        }
        catch
        {
            _logger.LogWarning("Could not delete {Description}: {File}", description, path);
        }
    }
}
