using System.Text.RegularExpressions;

namespace AiSrt.Helpers;

/// <summary>
/// The language tags aisrt accepts: a two-letter ISO 639-1 code, optionally followed by a
/// region ("pt-BR", "es-419") or a script ("zh-Hant"), in any case. Their canonical spelling,
/// English names, and how a subtitle track's language is matched against a target.
/// </summary>
public static partial class LanguageHelper
{
    // A base code with at most one subtag: a two-letter or three-digit region, or a
    // four-letter script. Whether the base code is known is checked separately.
    [GeneratedRegex(@"^[A-Za-z]{2}(?:-(?:[A-Za-z]{2}|[0-9]{3}|[A-Za-z]{4}))?\z")]
    private static partial Regex TagRegex();

    // ISO 639-1 -> English name. The codes are exactly the 2-letter codes Iso639Helper maps to
    // and from ISO 639-2, so every supported language also has a 3-letter code for muxing.
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["af"] = "Afrikaans", ["am"] = "Amharic", ["ar"] = "Arabic", ["az"] = "Azerbaijani",
        ["be"] = "Belarusian", ["bg"] = "Bulgarian", ["bn"] = "Bengali", ["bs"] = "Bosnian",
        ["ca"] = "Catalan", ["cs"] = "Czech", ["cy"] = "Welsh", ["da"] = "Danish",
        ["de"] = "German", ["el"] = "Greek", ["en"] = "English", ["eo"] = "Esperanto",
        ["es"] = "Spanish", ["et"] = "Estonian", ["eu"] = "Basque", ["fa"] = "Persian",
        ["fi"] = "Finnish", ["fo"] = "Faroese", ["fr"] = "French", ["ga"] = "Irish",
        ["gl"] = "Galician", ["gu"] = "Gujarati", ["he"] = "Hebrew", ["hi"] = "Hindi",
        ["hr"] = "Croatian", ["hu"] = "Hungarian", ["hy"] = "Armenian", ["id"] = "Indonesian",
        ["is"] = "Icelandic", ["it"] = "Italian", ["ja"] = "Japanese", ["jv"] = "Javanese",
        ["ka"] = "Georgian", ["kk"] = "Kazakh", ["km"] = "Khmer", ["kn"] = "Kannada",
        ["ko"] = "Korean", ["ku"] = "Kurdish", ["la"] = "Latin", ["lb"] = "Luxembourgish",
        ["lo"] = "Lao", ["lt"] = "Lithuanian", ["lv"] = "Latvian", ["mi"] = "Maori",
        ["mk"] = "Macedonian", ["ml"] = "Malayalam", ["mn"] = "Mongolian", ["mr"] = "Marathi",
        ["ms"] = "Malay", ["mt"] = "Maltese", ["my"] = "Burmese", ["ne"] = "Nepali",
        ["nl"] = "Dutch", ["no"] = "Norwegian", ["pa"] = "Punjabi", ["pl"] = "Polish",
        ["ps"] = "Pashto", ["pt"] = "Portuguese", ["ro"] = "Romanian", ["ru"] = "Russian",
        ["si"] = "Sinhala", ["sk"] = "Slovak", ["sl"] = "Slovenian", ["so"] = "Somali",
        ["sq"] = "Albanian", ["sr"] = "Serbian", ["sv"] = "Swedish", ["sw"] = "Swahili",
        ["ta"] = "Tamil", ["te"] = "Telugu", ["th"] = "Thai", ["tl"] = "Tagalog",
        ["tr"] = "Turkish", ["tt"] = "Tatar", ["uk"] = "Ukrainian", ["ur"] = "Urdu",
        ["uz"] = "Uzbek", ["vi"] = "Vietnamese", ["xh"] = "Xhosa", ["yo"] = "Yoruba",
        ["zh"] = "Chinese", ["zu"] = "Zulu",
    };

    // The notice for a block the model never returned, in the most common target languages;
    // any other target gets the English one.
    private const string TranslationNotFoundEnglish = "[Translation not found]";

    private static readonly Dictionary<string, string> TranslationNotFound = new(StringComparer.OrdinalIgnoreCase)
    {
        ["de"] = "[Übersetzung nicht gefunden]",
        ["es"] = "[Traducción no encontrada]",
        ["fr"] = "[Traduction introuvable]",
        ["it"] = "[Traduzione non trovata]",
        ["ja"] = "[翻訳が見つかりません]",
        ["ko"] = "[번역을 찾을 수 없음]",
        ["nl"] = "[Vertaling niet gevonden]",
        ["pl"] = "[Nie znaleziono tłumaczenia]",
        ["pt"] = "[Tradução não encontrada]",
        ["ru"] = "[Перевод не найден]",
        ["tr"] = "[Çeviri bulunamadı]",
        ["zh"] = "[未找到翻译]",
    };

    // "--languages" lays the codes out in columns of this width.
    private const int TableColumns = 4;
    private const int TableColumnWidth = 20;

    private static IEnumerable<string> SortedCodes => Names.Keys.Order(StringComparer.Ordinal);

    /// <summary>
    /// Is this a known two-letter code, optionally with a region or script ("pt-BR", "zh-Hant")?
    /// Case is ignored; surrounding whitespace is not trimmed.
    /// </summary>
    public static bool IsSupported(string code) =>
        TagRegex().IsMatch(code) && Names.ContainsKey(BaseCode(code));

    /// <summary>
    /// Canonical case of a tag: lower-case base, title-case script, upper-case region
    /// ("PT-br" -> "pt-BR", "zh-hant" -> "zh-Hant").
    /// </summary>
    public static string Normalize(string code) =>
        string.Join('-', code.Split('-').Select((part, index) =>
            index == 0 ? part.ToLowerInvariant()
            : part.Length == 4 ? char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant()
            : part.ToUpperInvariant()));

    /// <summary>
    /// The language without its region or script, lower-cased ("pt-BR" -> "pt").
    /// </summary>
    public static string BaseCode(string code) => code.Split('-', 2)[0].ToLowerInvariant();

    /// <summary>
    /// English name of the language, with the tag in brackets when it names a region or script
    /// ("Portuguese (pt-BR)"), or <c>null</c> when the language is unknown (including "und").
    /// </summary>
    public static string? GetLanguageName(string code) =>
        !Names.TryGetValue(BaseCode(code), out string? name) ? null
        : code.Contains('-') ? $"{name} ({Normalize(code)})"
        : name;

    /// <summary>
    /// Same tag once normalized: "FR" and "fr" are one language, "pt" and "pt-BR" are not.
    /// Normalizing only changes case, so this is a case-insensitive comparison.
    /// </summary>
    public static bool AreSame(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Does a track in <paramref name="trackCode"/> serve <paramref name="target"/>? A track of the
    /// same tag does, and so does a track without region or script for any variety of its language
    /// (a "pt" track serves "pt" and "pt-BR"); a "pt-PT" track does not serve "pt-BR".
    /// </summary>
    public static bool Satisfies(string trackCode, string target) =>
        AreSame(trackCode, target) || (!trackCode.Contains('-') && AreSame(trackCode, BaseCode(target)));

    /// <summary>
    /// Is this file-name part a language label, like the "de" of "movie.de.srt"? A supported
    /// code or "und" (the label given to a track of undetermined language).
    /// </summary>
    public static bool IsFileNameLanguageSuffix(string suffix) =>
        IsSupported(suffix) || suffix.Equals("und", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The table printed by --languages: every supported code with its English name, in columns.
    /// </summary>
    public static string GetSupportedLanguagesTable()
    {
        IEnumerable<string> rows = SortedCodes
            .Select(code => $"{code}  {Names[code]}".PadRight(TableColumnWidth))
            .Chunk(TableColumns)
            .Select(row => "  " + string.Concat(row).TrimEnd());

        return "Supported languages (ISO 639-1 codes; add a region or script where it matters, e.g. pt-BR, es-419, zh-Hant):"
            + Environment.NewLine + string.Join(Environment.NewLine, rows);
    }

    /// <summary>
    /// Every supported code on one line, for a prompt that asks for one.
    /// </summary>
    public static string GetSupportedLanguageCodesLine() => string.Join(", ", SortedCodes);

    /// <summary>
    /// The notice appended to a block the model never returned, in the target language when a
    /// translation of it is known (by base code), in English otherwise.
    /// </summary>
    public static string GetTranslationNotFoundMessage(string target) =>
        TranslationNotFound.TryGetValue(BaseCode(target), out string? message) ? message : TranslationNotFoundEnglish;
}
