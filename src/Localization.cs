/*
 * Maps a phrase key to UI text in the language held in Config.CurrentLanguage. It uses two
 * hard-coded tables, EN and UA, which have the same keys. Get never throws for an unknown key or
 * language, because every lookup ends in a fallback.
 */
using System.Collections.Generic;

namespace ElveRo
{
    public static class Localization
    {
        private static readonly Dictionary<string, Dictionary<string, string>> _phrases = new Dictionary<string, Dictionary<string, string>>
        {
            ["EN"] = new Dictionary<string, string>
            {
                ["Ready"] = "Ready to play",
                ["Checking"] = "Checking for updates...",
                ["Verifying"] = "Verifying: ",
                ["Downloading"] = "Downloading: ",
                ["UpdateError"] = "Update Error!",
                ["UpToDate"] = "All files updated!",
                ["LauncherUpdate"] = "Updating Launcher...",
                ["MainMissing"] = "main.exe not found!",
                ["StartBtn"] = "START GAME",
                ["OptionsBtn"] = "OPTIONS",
                ["RetryBtn"] = "RETRY CONNECTION",
                ["Online"] = "SERVER: ONLINE",
                ["Offline"] = "SERVER: OFFLINE"
            },
            ["UA"] = new Dictionary<string, string>
            {
                ["Ready"] = "Готовий до гри",
                ["Checking"] = "Перевірка оновлень...",
                ["Verifying"] = "Перевірка: ",
                ["Downloading"] = "Завантаження: ",
                ["UpdateError"] = "Помилка оновлення!",
                ["UpToDate"] = "Всі файли оновлено!",
                ["LauncherUpdate"] = "Оновлення лаунчера...",
                ["MainMissing"] = "main.exe не знайдено!",
                ["StartBtn"] = "ГРАТИ",
                ["OptionsBtn"] = "НАЛАШТУВАННЯ",
                ["RetryBtn"] = "ПОВТОРИТИ СПРОБУ",
                ["Online"] = "СЕРВЕР: ОНЛАЙН",
                ["Offline"] = "СЕРВЕР: ОФЛАЙН"
            }
        };

        /// <summary>
        /// Lookup order is the current language's table (or EN if that language has no table), then
        /// the EN table, then the key itself. With CurrentLanguage "DE" and key "Ready", the EN
        /// table gives "Ready to play". An unknown key such as "Foo" returns "Foo", so a missing
        /// phrase shows as its key instead of failing.
        /// </summary>
        public static string Get(string key)
        {
            string lang = Config.CurrentLanguage ?? "EN";
            if (!_phrases.TryGetValue(lang, out var dict)) dict = _phrases["EN"];
            if (dict.TryGetValue(key, out string val)) return val;
            if (lang != "EN" && _phrases["EN"].TryGetValue(key, out string fallback)) return fallback;
            return key;
        }
    }
}
