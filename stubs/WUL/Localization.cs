// Stand-in for the maker's unpublished localization library WUL.Localization: no language packs
// ship, so every text is its default text.
namespace WUL.Localization
{
    /// <summary>
    /// Multi-language texts
    /// </summary>
    public static class ML
    {
        /// <summary>
        /// Get the text of the current language
        /// </summary>
        /// <param name="key">The key of the text</param>
        /// <param name="defaultText">The text used when no language pack holds the key</param>
        public static string GetText(string key, string defaultText)
        {
            return defaultText;
        }
    }
}
