using AiSrt.Models;

namespace AiSrt.Helpers;

/// <summary>
/// ISO 639 language-code mapping, Tesseract language codes, and the classification of
/// subtitle codecs into text and bitmap formats.
/// </summary>
public static class Iso639Helper
{
    // 3-letter code (ISO 639-2, both the terminological and the bibliographic spellings)
    // -> 2-letter ISO 639-1.
    private static readonly Dictionary<string, string> Iso639Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ara"] = "ar",
        ["ces"] = "cs",
        ["cze"] = "cs",
        ["dan"] = "da",
        ["deu"] = "de",
        ["ger"] = "de",
        ["ell"] = "el",
        ["gre"] = "el",
        ["eng"] = "en",
        ["spa"] = "es",
        ["fin"] = "fi",
        ["fra"] = "fr",
        ["fre"] = "fr",
        ["heb"] = "he",
        ["hin"] = "hi",
        ["hun"] = "hu",
        ["ind"] = "id",
        ["ita"] = "it",
        ["jpn"] = "ja",
        ["kor"] = "ko",
        ["msa"] = "ms",
        ["may"] = "ms",
        ["nld"] = "nl",
        ["dut"] = "nl",
        // BCP47 primary subtag for bare "no" - neutral step for "no" -> "nor" reverse lookup.
        ["nor"] = "no",
        ["nob"] = "no",
        ["nno"] = "no",
        ["pol"] = "pl",
        ["por"] = "pt",
        ["ron"] = "ro",
        ["rum"] = "ro",
        ["rus"] = "ru",
        ["swe"] = "sv",
        ["tha"] = "th",
        ["tur"] = "tr",
        ["ukr"] = "uk",
        ["vie"] = "vi",
        ["zho"] = "zh",
        ["chi"] = "zh",
        ["bul"] = "bg",
        ["hrv"] = "hr",
        ["srp"] = "sr",
        ["slk"] = "sk",
        ["slo"] = "sk",
        ["slv"] = "sl",
        ["est"] = "et",
        ["lav"] = "lv",
        ["lit"] = "lt",
        ["cat"] = "ca",
        ["glg"] = "gl",
        ["eus"] = "eu",
        ["baq"] = "eu",
        ["isl"] = "is",
        ["ice"] = "is",
        ["mkd"] = "mk",
        ["mac"] = "mk",
        ["bos"] = "bs",
        ["sqi"] = "sq",
        ["alb"] = "sq",
        ["kat"] = "ka",
        ["geo"] = "ka",
        ["hye"] = "hy",
        ["arm"] = "hy",
        ["fas"] = "fa",
        ["per"] = "fa",
        ["urd"] = "ur",
        ["ben"] = "bn",
        ["tam"] = "ta",
        ["tel"] = "te",
        ["mal"] = "ml",
        ["kan"] = "kn",
        ["afr"] = "af",
        ["aze"] = "az",
        ["bel"] = "be",
        ["mya"] = "my",
        ["bur"] = "my",
        ["khm"] = "km",
        ["lao"] = "lo",
        ["mon"] = "mn",
        ["nep"] = "ne",
        ["sin"] = "si",
        ["swa"] = "sw",
        ["uzb"] = "uz",
        ["kaz"] = "kk",
        ["mar"] = "mr",
        ["guj"] = "gu",
        ["pan"] = "pa",
        ["amh"] = "am",
        ["som"] = "so",
        ["yor"] = "yo",
        ["zul"] = "zu",
        ["xho"] = "xh",
        ["gle"] = "ga",
        ["cym"] = "cy",
        ["wel"] = "cy",
        ["ltz"] = "lb",
        ["mlt"] = "mt",
        ["epo"] = "eo",
        ["lat"] = "la",
        ["tat"] = "tt",
        ["kur"] = "ku",
        ["pus"] = "ps",
        ["fao"] = "fo",
        ["tgl"] = "tl",
        ["jav"] = "jv",
        ["mri"] = "mi",
        ["mao"] = "mi",
    };

    // 2-letter -> 3-letter, the inverse of Iso639Map. Where several 3-letter codes share
    // a 2-letter one, the last entry wins; "no" is pinned to "nor".
    private static readonly Dictionary<string, string> Iso639_2Map = BuildIso639_2Map();

    private static Dictionary<string, string> BuildIso639_2Map()
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string iso3, string iso2) in Iso639Map)
        {
            // Enumeration follows insertion order here, so the last 3-letter spelling listed for a
            // 2-letter code wins, e.g. "de" ends as "ger" and "fr" as "fre".
            map[iso2] = iso3;
        }

        // Pinned after the loop; without it "no" would end as "nno", the last of the three
        // Norwegian entries.
        map["no"] = "nor";
        return map;
    }

    /// <summary>
    /// 3-letter ISO 639-2 code for a language tag. The tag's base code is used as-is when
    /// it already has three letters; blank or unknown input gives "und".
    /// </summary>
    public static string ToIso639_2(string? languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag))
        {
            return "und";
        }

        // Any region or script part of the tag is dropped before the lookup.
        string baseCode = LanguageHelper.BaseCode(languageTag);
        if (baseCode.Length == 3)
        {
            // A three-letter base is passed through without checking it against the map, so an
            // unknown three-letter code is returned as given.
            return baseCode;
        }

        // Two-letter codes missing from the map, and bases of any other length, give "und".
        return Iso639_2Map.TryGetValue(baseCode, out string? iso3) ? iso3 : "und";
    }

    /// <summary>
    /// 2-letter ISO 639-1 code for a 3-letter code - the inverse of <see cref="ToIso639_2"/>.
    /// Empty input gives "und"; an unknown code is returned lower-cased.
    /// </summary>
    public static string ToIso639_1(string iso3)
    {
        if (string.IsNullOrEmpty(iso3))
        {
            return "und";
        }

        // Already 2-letter - ffprobe occasionally emits these for newer codes.
        if (iso3.Length == 2)
        {
            // A two-letter input is passed through lower-cased without checking it against the
            // map.
            return iso3.ToLowerInvariant();
        }

        // Both the terminological and the bibliographic spelling map back, so "ger" and "deu" each
        // give "de".
        return Iso639Map.TryGetValue(iso3, out string? iso2) ? iso2 : iso3.ToLowerInvariant();
    }

    // ISO 639-1 -> Tesseract's traineddata codes. Chinese maps to Simplified (chi_sim).
    private static readonly Dictionary<string, string> TesseractMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ar"] = "ara",
        ["cs"] = "ces",
        ["da"] = "dan",
        ["de"] = "deu",
        ["el"] = "ell",
        ["en"] = "eng",
        ["es"] = "spa",
        ["fi"] = "fin",
        ["fr"] = "fra",
        ["he"] = "heb",
        ["hi"] = "hin",
        ["hu"] = "hun",
        ["id"] = "ind",
        ["it"] = "ita",
        ["ja"] = "jpn",
        ["ko"] = "kor",
        ["ms"] = "msa",
        ["nl"] = "nld",
        ["no"] = "nor",
        ["pl"] = "pol",
        ["pt"] = "por",
        ["ro"] = "ron",
        ["ru"] = "rus",
        ["sv"] = "swe",
        ["th"] = "tha",
        ["tr"] = "tur",
        ["uk"] = "ukr",
        ["vi"] = "vie",
        ["zh"] = "chi_sim",
        ["bg"] = "bul",
        ["bn"] = "ben",
        ["bs"] = "bos",
        ["ca"] = "cat",
        ["et"] = "est",
        ["eu"] = "eus",
        ["fa"] = "fas",
        ["gl"] = "glg",
        ["hr"] = "hrv",
        ["hy"] = "hye",
        ["is"] = "isl",
        ["ka"] = "kat",
        ["kn"] = "kan",
        ["lt"] = "lit",
        ["lv"] = "lav",
        ["mk"] = "mkd",
        ["ml"] = "mal",
        ["sk"] = "slk",
        ["sl"] = "slv",
        ["sq"] = "sqi",
        ["sr"] = "srp",
        ["ta"] = "tam",
        ["te"] = "tel",
        ["ur"] = "urd",
    };

    /// <summary>
    /// Tesseract traineddata code for an ISO 639-1 code ("fr" -> "fra", "zh" -> "chi_sim"),
    /// or <c>null</c> when the language has no entry.
    /// </summary>
    public static string? ToTesseractCode(string? iso1)
    {
        // The code is trimmed before the lookup, so " fr " still gives "fra"; lookup ignores case.
        return string.IsNullOrWhiteSpace(iso1) || !TesseractMap.TryGetValue(iso1.Trim(), out string? code)
            ? null
            : code;
    }

    // Text subtitle codecs - the stream text is the subtitle track, no OCR needed.
    private static readonly HashSet<string> TextCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "mov_text", "webvtt", "text",
    };

    // Rasterised frames, not text.
    private static readonly HashSet<string> BitmapCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "hdmv_pgs_subtitle", "dvd_subtitle", "dvb_subtitle", "xsub",
    };

    // Bitmap codecs this pipeline can OCR.
    private static readonly HashSet<string> OcrCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "hdmv_pgs_subtitle",
    };

    /// <summary>
    /// Text codecs are checked first; a bitmap codec outside the OCR set gives None, so DVD and DVB
    /// tracks are not extracted.
    /// </summary>
    public static SubtitleExtraction ClassifyExtraction(string codec) =>
        TextCodecs.Contains(codec) ? SubtitleExtraction.Text
        : OcrCodecs.Contains(codec) ? SubtitleExtraction.Ocr
        : SubtitleExtraction.None;

    /// <summary>
    /// Is this codec a rasterised subtitle format at all - independent of whether
    /// this pipeline knows how to read it.
    /// </summary>
    public static bool IsBitmapSubtitle(string codec) => BitmapCodecs.Contains(codec);
}
