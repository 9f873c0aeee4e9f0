using System.Globalization;

namespace AiSrt.Services;

public static partial class UpdateCheckService
{
    /// <summary>
    /// The user's interface language as a two-letter code ("en", "fr"), sent so the service can
    /// answer with a page in that language; the invariant culture reports "iv" and is sent as "en".
    /// </summary>
    private static string GetLanguage()
    {
        string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return language == CultureInfo.InvariantCulture.TwoLetterISOLanguageName ? "en" : language;
    }
}
