using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace Zenvidex
{
    /// <summary>Выбор языка плагина: авто (язык игры), принудительно английский или русский.</summary>
    public enum LangChoice { Auto, English, Russian }

    /// <summary>Язык интерфейса плагина (сообщения в чате, лог, описания настроек, таблицы цепочки).
    /// По умолчанию Auto: следует языку игры. / Plugin interface language (chat messages, log,
    /// settings descriptions, chain tables). Default Auto: follows the game language.</summary>
    internal static class L
    {
        /// <summary>
        /// The resolved language is cached here. Changing the setting clears _resolved, so the next
        /// read of Russian works it out again.
        /// </summary>
        private static ConfigEntry<LangChoice> _setting;
        private static bool _resolved;
        private static bool _russian;

        internal static void Bind(ConfigFile cfg)
        {
            _setting = cfg.Bind("General", "Language", LangChoice.Auto,
                "Language of messages, hints, the log and the descriptions in this file: Auto (game language),"
                + " English, Russian. Descriptions in this file change after a game restart."
                + " / Язык сообщений, подсказок, лога и описаний в этом файле: Auto (язык игры), English, Russian."
                + " Описания в этом файле меняются после перезапуска игры.");
            // При смене языка выбор пересчитывается, надписи обновляются. / On change the choice is resolved again.
            _setting.SettingChanged += (_, __) => { _resolved = false; ZenvidexPlugin.VisualVersion++; };
        }

        public static bool Russian
        {
            get
            {
                if (_resolved) return _russian;
                LangChoice choice = _setting?.Value ?? LangChoice.Auto;
                // An explicit English or Russian choice wins over the game language and is cached
                // at once.
                if (choice == LangChoice.English) return Done(false);
                if (choice == LangChoice.Russian) return Done(true);
                if (Localization.instance != null)
                    return Done(Localization.instance.GetSelectedLanguage() == "Russian");
                // Before the game's Localization exists, the saved game language is read but not
                // cached. A later call, once Localization is up, can still resolve and cache it.
                return UnityEngine.PlayerPrefs.GetString("language", "English") == "Russian";
            }
        }

        private static bool Done(bool russian) { _russian = russian; _resolved = true; return russian; }

        public static string T(string en, string ru) => Russian ? ru : en;
        /// <summary>
        /// Uses the invariant culture, so numbers in messages look the same on every system locale.
        /// </summary>
        public static string F(string en, string ru, params object[] args)
            => string.Format(CultureInfo.InvariantCulture, T(en, ru), args);
    }

    /// <summary>Kind of a worker's line. The text is configurable, variants are chosen randomly.</summary>
    internal enum MoonassPhrase
    {
        Accept,    // got a chain
        Broken,    // chain was broken
        Idle,      // there is no work
        NoPlace,   // cargo has no place
        Stored,    // lost cargo taken to the house
        Summon,    // came out of the house
        Recall,    // returned to the house
    }
}
