// Stand-in for the game: a language's strings, and the current language and its change event. The
// game's texts are not shipped, so a token that was given no text stands for itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2
{
    public class Language
    {
        public static Language currentLanguage;
        public static Action onCurrentLanguageChanged;
        public static Language english = new Language();

        public string name;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // With no current language, too, a token stands for itself.
        public static string GetString(string token) => currentLanguage != null ? currentLanguage.GetLocalizedStringByToken(token) : token;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string text) ? text : token;

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;
    }

    public static class CommonLanguageTokens
    {
        public const string ok = "OK";
    }
}
