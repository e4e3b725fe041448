/*
 * Loads worker names and over-the-head speech lines, both in the language that L.Russian reports
 * at the moment of use. MoonassNames caches the name list and reloads it whenever the language
 * differs from the one it was built for. It reads a language-specific file beside the plugin
 * assembly, falls back to a resource of the same name embedded in the DLL, and finally to one
 * built-in name, so the list is never empty. MoonassSpeech.Bind registers one config entry per
 * phrase for workers and for Karlans. Pick turns an entry into one random variant, and Show
 * displays it through the game chat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Zenvidex
{
    /// <summary>
    /// Имена работников из внешнего файла (или вшитого в DLL). / Worker names from an external file
    /// (or embedded in the DLL).
    /// </summary>
    internal static class MoonassNames
    {
        /// <summary>
        /// Cached names; null until All is first read.
        /// </summary>
        private static List<string> _names;
        /// <summary>
        /// Language the cache was built for. All compares it with L.Russian, so after a language
        /// switch the next read reloads the list.
        /// </summary>
        private static bool _namesRussian;

        public static IReadOnlyList<string> All
        {
            get
            {
                // Load assigns a new list instead of clearing the old one, so a list handed out
                // earlier keeps the names it had.
                if (_names == null || _namesRussian != L.Russian) Load();
                return _names;
            }
        }

        private static void Load()
        {
            bool ru = L.Russian;
            // The same file name is used for the file on disk and for the embedded resource
            // lookup.
            string fileName = ru ? "names.txt" : "names_en.txt";
            // The cache and its language are set before any reading, so a failed read still leaves
            // a valid, language-matched list and is not retried on every access.
            _names = new List<string>();
            _namesRussian = ru;
            string text = null;
            string source = "";
            try
            {
                // Directory of the plugin DLL; names.txt or names_en.txt is looked for next to it.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(dir, fileName);
                // A file on disk takes priority; the embedded copy is used only when no file
                // exists.
                if (File.Exists(path))
                {
                    text = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    source = path;
                }
                else
                {
                    // GetManifestResourceStream returns null when no resource has this exact name,
                    // and text then stays null.
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName))
                    {
                        if (s != null)
                        {
                            using (var sr = new StreamReader(s, System.Text.Encoding.UTF8))
                                text = sr.ReadToEnd();
                            // The source label only appears in the log line below.
                            source = L.T("embedded in the DLL", "вшитый в DLL");
                        }
                    }
                }
            }
            catch (Exception ex) { ZenvidexPlugin.Log.LogWarning(L.T("Could not read the name " + "list: ", "Не удалось прочитать список имён: ") + ex.Message); }

            // Text is null when neither a file nor a resource was found, or when reading threw.
            if (text != null)
            {
                var seen = new HashSet<string>();
                // Splitting on both '\n' and '\r' turns CRLF into an extra empty entry. For
                // example, "Ann\r\nBob" gives "Ann", "", "Bob", and the empty one is skipped
                // below.
                foreach (string line in text.Split('\n', '\r'))
                {
                    // Strips a U+FEFF byte-order mark that can remain at the start of the first
                    // line.
                    string n = line.Trim().Trim('\uFEFF');
                    // Blank lines and lines starting with '#' are comments.
                    if (n.Length == 0 || n[0] == '#') continue;
                    // Duplicates are dropped; the first occurrence is kept, and file order is
                    // preserved.
                    if (seen.Add(n)) _names.Add(n);
                }
            }

            // Guarantees at least one name, which PickFree needs for its random index.
            if (_names.Count == 0)
            {
                // The fallback name follows the current language.
                _names.Add(L.T("Moonass", "Лунопопик"));
                ZenvidexPlugin.Log.LogWarning(L.T("The name list is empty, " + "every worker will be called \"Moonass\".", "Список имён пуст, все работники будут «Лунопопик»."));
            }
            else
            {
                // Logs the name count and where the names came from.
                ZenvidexPlugin.Log.LogInfo(L.F("Worker names: {0} (source: {1})", "Имён работников: {0} (источник: {1})", _names.Count, source));
            }
        }

        /// <summary>
        /// Берёт случайное имя, которого ещё нет среди занятых. Если все заняты — берёт любое.
        /// / Picks a random unused name; if all are used, takes any.
        /// </summary>
        public static string PickFree(HashSet<string> used)
        {
            // Reading All may reload the list if the language changed.
            IReadOnlyList<string> all = All;
            var free = new List<string>();
            // Names are matched exactly against used; used must not be null.
            foreach (string n in all) if (!used.Contains(n)) free.Add(n);
            // When every name is taken, names may repeat; a copy of the full list is drawn from.
            List<string> from = free.Count > 0 ? free : new List<string>(all);
            // The int overload of Random.Range excludes the upper bound, so the index is 0 to
            // Count-1. from is never empty because All always holds a name.
            return from[UnityEngine.Random.Range(0, from.Count)];
        }
    }

    /// <summary>
    /// Реплики над головой работника, настраиваемые в конфигурации. / Lines over the worker's head,
    /// configurable.
    /// </summary>
    internal static class MoonassSpeech
    {
        /// <summary>
        /// Worker line entries by phrase, filled by Bind; Pick finds nothing before that.
        /// </summary>
        private static readonly Dictionary<MoonassPhrase, ConfigEntry<string>> Lines = new Dictionary<MoonassPhrase, ConfigEntry<string>>();
        /// <summary>
        /// Karlan line entries, kept in their own config section.
        /// </summary>
        private static readonly Dictionary<MoonassPhrase, ConfigEntry<string>> KarlanLines = new Dictionary<MoonassPhrase, ConfigEntry<string>>();
        // Строки по умолчанию для каждого языка: English и русский вариант.
        // / English defaults, Russian defaults.
        private static readonly Dictionary<MoonassPhrase, string[]> Defaults = new Dictionary<MoonassPhrase, string[]>();
        /// <summary>
        /// Karlan defaults by phrase, as {English, Russian}, the same layout as Defaults.
        /// </summary>
        private static readonly Dictionary<MoonassPhrase, string[]> KarlanDefaults = new Dictionary<MoonassPhrase, string[]>();
        /// <summary>
        /// Master switches; null until Bind, and Pick returns "" while they are null.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _karlanEnabled;

        /// <summary>
        /// The default values written to the config and all descriptions use the language resolved
        /// at bind time. A config already holding a value keeps it, so Pick handles a stored
        /// default in the other language.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Turning this off silences every worker phrase, whatever the individual entries hold.
            _enabled = cfg.Bind("Speech", "Enabled", true, L.T("Zenvidex say lines over their heads.", "Лунопопики говорят реплики над головой."));
            // Each Add gives a config key, the English and Russian defaults (variants split by
            // '|'), then the English and Russian descriptions.
            Add(cfg, MoonassPhrase.Accept, "Chain accepted", "Me do it, master"
                + "|Me understand, me run|Yes, master, me already carry",
                "Моя сделать, хозяин|Моя понять, моя бежать|Да, хозяин, моя уже нести",
                "Got a chain (the chain window is closed and has"
                + " at least one pair).", "Получил цепочку (окно цепочки закрыто, в ней есть хотя бы одна пара).");
            Add(cfg, MoonassPhrase.Broken, "Chain broken", "Me cannot do this,"
                + " sorry|It gone, master! Not me fault|Me not find where to go",
                "Я не мочь сделать это, простите|Оно пропасть, хозяин! Моя не виновата|Моя не находить, куда ходить",
                "The chain is broken: an object "
                + "in it was removed.", "Цепочка разорвана: объект из неё убрали.");
            Add(cfg, MoonassPhrase.Idle, "No work", "Me all done, me rest"
                + "|Work finished, me wait|Me have nothing to carry",
                "Моя всё сделать, моя отдыхать|Работа кончиться, моя ждать|Моя нечего нести",
                "There is no work (at most once a minute).", "Работы нет (не чаще раза в минуту).");
            Add(cfg, MoonassPhrase.NoPlace, "Cargo has no place", "Me not know where "
                + "to put this|It not fit there, master|Me carry this back", "Моя не знать, куда это класть|Туда не лезть, хозяин|Моя нести это обратно",
                "The cargo has no place: it takes it back "
                + "to the source or to the house.", "Груз некуда положить: уносит его в источник или в дом.");
            Add(cfg, MoonassPhrase.Stored, "Cargo stored in house", "Me hide this in "
                + "little house|Lost thing is in little house, master", "Моя спрятать это в домик|Потерянное лежать в домик, хозяин",
                "Took the lost cargo to the " + "house.", "Отнёс потерянный груз в дом.");
            Add(cfg, MoonassPhrase.Summon, "Summoned", "Me here, master"
                + "|Me wake up|Me ready to work", "Моя тут, хозяин|Моя проснуться|Моя готов работать",
                "Came out of the house.", "Вышел из дома.");
            Add(cfg, MoonassPhrase.Recall, "Recalled", "Me go sleep"
                + "|Me go home, master", "Моя идти спать|Моя домой, хозяин",
                "Returned to the house (the text appears"
                + " over the house).", "Вернулся в дом (текст появляется над домом).");
            // The Karlan switch is independent of the worker switch.
            _karlanEnabled = cfg.Bind("KarlanSpeech", "Enabled", true, L.T("Karlans say lines over their heads.", "Карланы говорят реплики над головой."));
            AddK(cfg, MoonassPhrase.Accept, "Chain accepted", "By my beard, it shall"
                + " be done!|The task is clear, master. Dwarves keep their word"
                + "|Dwarven work lasts for ages, I'll do it",
                "Клянусь бородой, всё будет сделано!|Задача ясна, хозяин. Дворфы своё слово держат|Гномья работа — на века, сделаю",
                "Got a chain (the chain window is"
                + " closed and has at least one pair).", "Получил цепочку (окно цепочки закрыто, в ней есть хотя бы одна пара).");
            AddK(cfg, MoonassPhrase.Broken, "Chain broken", "Thousand hammers! "
                + "Somebody wrecked everything here|What's the trouble? "
                + "There's nothing here, master|Someone broke my path, by my beard",
                "Тысяча молотов! Тут всё разворотили|Что за беда? Тут ничего нет, хозяин|Кто-то сломал мой путь, клянусь бородой",
                "The chain is broken: an object "
                + "in it was removed.", "Цепочка разорвана: объект из неё убрали.");
            AddK(cfg, MoonassPhrase.Idle, "No work", "No work - off I go "
                + "for some ale|All done, master. Time for a rest"
                + "|The forge has cooled, no more tasks", "Работы нет — пойду выпью эля|Всё сделано, хозяин. Можно и отдохнуть|Горн остыл, дел больше нет",
                "There is no work (at most "
                + "once a minute).", "Работы нет (не чаще раза в минуту).");
            AddK(cfg, MoonassPhrase.NoPlace, "Cargo has no place", "It won't fit here, "
                + "master. Where do I put it?|By my pickaxes, there's no room here"
                + "|I'll carry this back, then", "Тут не поместится, хозяин. Куда это деть?|Клянусь кирками, нет здесь места|Унесу-ка я это обратно",
                "The cargo has no place: "
                + "it takes it back to the source or to the house.",
                "Груз некуда положить: уносит его в источник или в дом.");
            AddK(cfg, MoonassPhrase.Stored, "Cargo stored in house", "I'll hide it "
                + "in the pantry, nobody will find it"
                + "|The lost goods are in the house, master", "Спрячу в кладовой, там никто не найдёт|Потерянное лежит в доме, хозяин",
                "Took the lost cargo to " + "the house.", "Отнёс потерянный груз в дом.");
            AddK(cfg, MoonassPhrase.Summon, "Summoned", "Karlan at your service,"
                + " master!|To work, for the glory of the mountains!"
                + "|Long live the pickaxe and the hammer!", "Карлан к вашим услугам, хозяин!|За работу, во славу гор!|Да здравствует кирка и молот!",
                "Came out of the house.", "Вышел из дома.");
            AddK(cfg, MoonassPhrase.Recall, "Recalled", "Off to the "
                + "pantry for a rest|Home, to the hearth!",
                "Пойду в кладовую, отдохну|Домой, к очагу!",
                "Returned to the house (the text "
                + "appears over the house).", "Вернулся в дом (текст появляется над домом).");
        }

        /// <summary>
        /// Appended to every phrase description in both sections.
        /// </summary>
        private static string Tail() => L.T(" Variants are separated by"
            + " '|', a random one is taken. Empty = silent.", " Варианты через '|', берётся случайный. Пусто — молчит.");

        /// <summary>
        /// Records both defaults for the language swap in Pick, then binds the entry with the
        /// current-language default.
        /// </summary>
        private static void Add(ConfigFile cfg, MoonassPhrase p, string key, string en, string ru, string aboutEn, string aboutRu)
        {
            // Index 0 is English and index 1 is Russian; Pick relies on this order.
            Defaults[p] = new[] { en, ru };
            Lines[p] = cfg.Bind("Speech", key, L.T(en, ru), L.T(aboutEn, aboutRu) + Tail());
        }

        /// <summary>
        /// Same as Add, but for Karlans under the KarlanSpeech section.
        /// </summary>
        private static void AddK(ConfigFile cfg, MoonassPhrase p, string key, string en, string ru,
            string aboutEn, string aboutRu)
        {
            KarlanDefaults[p] = new[] { en, ru };
            KarlanLines[p] = cfg.Bind("KarlanSpeech", key, L.T(en, ru), L.T(aboutEn, aboutRu) + Tail());
        }

        /// <summary>Случайная реплика, пустая строка если реплики отключены. Если в конфигурации стоит
        /// вариант по умолчанию другого языка — берётся вариант текущего языка. / Random line, empty if
        /// speech is off; a default line of the other language is replaced by the current language one.</summary>
        internal static string Pick(MoonassPhrase p, bool karlan = false)
        {
            // The karlan flag selects both the switch and, below, the entry and defaults tables.
            ConfigEntry<bool> enabled = karlan ? _karlanEnabled : _enabled;
            // A null switch means Bind has not run yet.
            if (enabled == null || !enabled.Value) return "";
            ConfigEntry<string> line;
            // An unknown phrase or an empty value means silence.
            if (!(karlan ? KarlanLines : Lines).TryGetValue(p, out line) || string.IsNullOrEmpty(line.Value)) return "";
            string text = line.Value;
            Dictionary<MoonassPhrase, string[]> defaults = karlan ? KarlanDefaults : Defaults;
            // Реплика по умолчанию другого языка — берётся вариант текущего языка.
            // / Default line of another language, use the current language variant.
            string[] pair;
            // Only an exact match with the other language's default is swapped. For example, if
            // the stored value is the full English default while Russian is active, pair[0] equals
            // text and the Russian pair[1] is used; an edited line stays as written.
            if (defaults.TryGetValue(p, out pair))
            {
                string current = L.Russian ? pair[1] : pair[0];
                string other = L.Russian ? pair[0] : pair[1];
                if (text == other) text = current;
            }
            var options = new List<string>();
            // Variants are trimmed and blank ones dropped, so "a| |b" gives "a" and "b".
            foreach (string part in text.Split('|'))
            {
                string t = part.Trim();
                if (t != "") options.Add(t);
            }
            // A value made only of separators, such as "||", leaves no options and yields silence.
            return options.Count == 0 ? "" : options[UnityEngine.Random.Range(0, options.Count)];
        }

        /// <summary>Показывает реплику над головой работника. / Above the worker head.</summary>
        internal static void Show(GameObject talker, string text, float height)
        {
            // Returns quietly without text, without a talker, or when no chat exists.
            if (string.IsNullOrEmpty(text) || talker == null || Chat.instance == null) return;
            // The text is placed height units above the talker.
            Chat.instance.SetNpcText(talker, Vector3.up * height, 20f, 4f, "", text, false);
        }
    }
}
