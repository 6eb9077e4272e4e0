/*
 * Picks the UI language at startup. A code saved in the registry wins; otherwise the system UI
 * culture name is used. The thread's UI culture is set to that code, and its index in the language
 * list is kept in currentLanguage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace lanvozo
{
    class LangHelper
    {
        /// <summary>
        /// Order matters here: currentLanguage is an index into this list, and index 0 is the
        /// fallback.
        /// </summary>
        public static List<LanguageItem> list = new List<LanguageItem>()
        {
            new LanguageItem("English", "en-US"),
            new LanguageItem("Čeština", "cs-CZ"),
            new LanguageItem("Deutsch", "de-DE"),
            new LanguageItem("Français", "fr-FR")
        };

        public static int currentLanguage = 0;

        public static void init()
        {
            string languageCode = RegHelper.getLanguage();

            if (languageCode == null)
            {
                languageCode = detectSystemLanguage();
            }

            // The culture is set even when the code is not in the list; for example "sk-SK" sets
            // sk-SK while currentLanguage becomes 0.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(languageCode);

            int idx = getLanguageIdx(languageCode);
            currentLanguage = idx >= 0 ? idx : 0;
        }

        private static string detectSystemLanguage() {
            return CultureInfo.CurrentUICulture.Name;
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "en-us" returns -1.
        /// </summary>
        private static int getLanguageIdx(string name) {
            int idx = 0;
            foreach (LanguageItem i in list)
            {
                if (i.code.Equals(name))
                {
                    return idx;
                }

                idx++;
            }

            return -1;
        }

        public class LanguageItem
        {
            public string name;
            public string code;

            public LanguageItem(string name, string code)
            {
                this.name = name;
                this.code = code;
            }

            public override string ToString()
            {
                return name;
            }
        }
    }
}
