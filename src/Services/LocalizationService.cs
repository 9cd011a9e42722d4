/*
 * Holds UI strings for the current language plus a "de" fallback, loaded from lang/<code>.json
 * under the application base directory. They are served through a string indexer that XAML binds
 * to via the shared Instance. Init loads the fallback before switching language, so it must run
 * first; otherwise lookups only see the current language. SetLanguage swaps the string table, sets
 * the default thread cultures and raises change notifications so bound text refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ScumDBTool.Services
{
    public sealed class LocalizationService : INotifyPropertyChanged
    {
        public static LocalizationService Instance { get; } = new LocalizationService();

        public string CurrentLanguage { get; private set; } = "de";

        public event PropertyChangedEventHandler? PropertyChanged;

        private static string LangDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");

        private Dictionary<string, string> _strings =
            new(StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, string> _fallback =
            new(StringComparer.OrdinalIgnoreCase);

        // ✅ erlaubt XAML Binding: {Binding [KEY], Source={x:Static services:LocalizationService.Instance}}
        public string this[string key]
        {
            get
            {
                if (string.IsNullOrWhiteSpace(key))
                    return "";

                // Primär: aktuelle Sprache
                if (_strings.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v))
                    return v;

                // Fallback: DE
                if (_fallback.TryGetValue(key, out var fv) && !string.IsNullOrEmpty(fv))
                    return fv;

                // Damit du fehlende Keys sofort siehst:
                return $"[[{key}]]";
            }
        }

        public void Init(string languageCode)
        {
            // Sicherstellen, dass Fallback-Dictionary nicht leer ist
            LoadFallback("de");

            SetLanguage(string.IsNullOrWhiteSpace(languageCode) ? "de" : languageCode);
        }

        public void SetLanguage(string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                languageCode = "de";

            // Lowercased so "DE" still finds de.json and hits the cases in TrySetCulture's switch.
            CurrentLanguage = languageCode.ToLowerInvariant();

            // A missing or unreadable file gives an empty table, so every lookup falls through to
            // the fallback.
            _strings = LoadFileOrEmpty(CurrentLanguage);

            TrySetCulture(CurrentLanguage);

            // "Item[]" is the property name WPF bindings watch for indexers; raising it makes
            // every {Binding [KEY]} read its text again.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        }

        private void LoadFallback(string languageCode)
        {
            _fallback = LoadFileOrEmpty(languageCode);
        }

        private static Dictionary<string, string> LoadFileOrEmpty(string lang)
        {
            // Directory, IO and JSON failures are all caught, and an empty case-insensitive table
            // is returned instead of an exception.
            try
            {
                Directory.CreateDirectory(LangDir); // harmless

                var path = Path.Combine(LangDir, $"{lang}.json");
                if (!File.Exists(path))
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                var json = File.ReadAllText(path);
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
                // The deserializer's dictionary compares keys case-sensitively, so it is copied
                // under OrdinalIgnoreCase; two keys differing only in case make this copy throw,
                // which lands in the catch.
                return new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static void TrySetCulture(string lang)
        {
            // Optionaler Nebeneffekt; blockt nie die App
            try
            {
                // Only "de" and "en" map to a regional culture; any other code, e.g. "fr", is
                // tried as a culture name itself, and an unknown one throws and is ignored.
                string culture = lang switch
                {
                    "de" => "de-DE",
                    "en" => "en-US",
                    _ => lang
                };

                var ci = CultureInfo.GetCultureInfo(culture);
                CultureInfo.DefaultThreadCurrentCulture = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
            }
            catch { /* ignore */ }
        }
    }
}
