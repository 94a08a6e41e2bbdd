/*
 * Switches the WPF string resources between German and English and looks up localized texts. Apply
 * swaps one merged dictionary in the application resources. Get and Format read from it.
 */
using System;
using System.Windows;

namespace SydeRel.Views
{
    // Oberflaechentexte aus Views/Strings.de.xaml oder Views/Strings.en.xaml.
    public static class Loc
    {
        private static ResourceDictionary _current;

        public static void Apply(string language)
        {
            // Every value other than "en", including null, selects German.
            var strings = new ResourceDictionary { Source = new Uri("/Views/Strings." + (language == "en" ? "en" : "de") + ".xaml", UriKind.Relative) };
            var merged = Application.Current.Resources.MergedDictionaries;
            // The previously added dictionary is removed, so only one language's strings stay
            // merged.
            if (_current != null) merged.Remove(_current);
            merged.Add(_current = strings);
        }

        /// <summary>
        /// Returns the key itself when no application exists or no string resource has that name,
        /// so a missing text shows its key.
        /// </summary>
        public static string Get(string key) => Application.Current?.TryFindResource(key) as string ?? key;

        public static string Format(string key, params object[] args) => string.Format(Get(key), args);
    }
}
