/*
 * Reads and writes the client's display and sound settings in two stores. The first is a
 * registry-backed value map under HKCU, used by the FourStory brand. The second is a game.ini
 * key=value file in the base folder. GameSettings loads either store, then changes its map in
 * memory. The Apply methods save immediately. The sound Apply methods leave saving to the caller.
 * The Read methods turn stored values back into numbers and fall back to defaults for keys that
 * are missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace SydeRel.Core
{
    // Einstellungen des 4Story-Clients in der Registry (HKCU).
    public sealed class FourStorySettings
    {
        public string KeyPath => @"Software\Veltedor\4Story";
        /// <summary>
        /// Holds every value found under KeyPath, with names compared case-insensitively. Ints and
        /// strings are put in as they are, so RegistryKey.SetValue stores ints as DWORD and strings
        /// as REG_SZ.
        /// </summary>
        public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string GameLanguage
        {
            get => Values.TryGetValue("Language", out object v) ? v as string : null;
            set => Values["Language"] = value;
        }

        public void Save()
        {
            // Writes every entry in Values, including values first read by Load4Story, and never
            // deletes registry values. A key removed from the dictionary therefore stays in the
            // registry.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                foreach (var v in Values) key.SetValue(v.Key, v.Value);
        }
    }

    /// <summary>
    /// Volume levels are percentages, which ApplySound4Story clamps to 0..100 when storing them.
    /// </summary>
    public sealed class FourStorySound { public int MasterPercent, MusicPercent, EffectsPercent; public bool Muted; }

    // game.ini der anderen Marke im Basisordner.
    public sealed class GameConfig
    {
        private string _path;
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static GameConfig Load(string baseDir)
        {
            // The path is remembered even when the file does not exist yet, so Save can create
            // game.ini later.
            var c = new GameConfig { _path = Path.Combine(baseDir, "game.ini") };
            if (File.Exists(c._path))
                foreach (string line in File.ReadAllLines(c._path, Encoding.UTF8))
                {
                    // Each line is split at its first '='. Lines without '=' or starting with '='
                    // give eq <= 0 and are skipped. A repeated key keeps its last value.
                    int eq = line.IndexOf('=');
                    if (eq > 0) c.Values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            return c;
        }

        /// <summary>
        /// Writes back only the parsed pairs, one Key=Value per line, as UTF-8 without a byte order
        /// mark.
        /// </summary>
        public void Save() => File.WriteAllLines(_path, Values.Select(v => v.Key + "=" + v.Value), new UTF8Encoding(false));
    }

    public sealed class SoundSettings { public int MusicPercent, VoiceLevel; public bool Muted; }

    public static class GameSettings
    {
        /// <summary>
        /// Fills Config.Language from the UI culture if it is empty: a German UI gives "de",
        /// anything else gives "en". For the FourStory brand it can also seed PatchPath in the
        /// registry, but only once, when no PatchPath exists yet.
        /// </summary>
        public static void LanguageFromLocale(LaunchOptions opt, bool seedPatchPath)
        {
            if (string.IsNullOrEmpty(opt.Config.Language))
                opt.Config.Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
            if (!seedPatchPath || !Brand.Is4Story) return;
            FourStorySettings settings = Load4Story(opt);
            if (settings.Values.ContainsKey("PatchPath")) return;
            settings.Values["PatchPath"] = opt.BaseDir;
            settings.Save();
        }

        public static FourStorySettings Load4Story(LaunchOptions opt)
        {
            var settings = new FourStorySettings();
            // OpenSubKey returns null when the key is missing, and then an empty settings object
            // is returned.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(settings.KeyPath))
                if (key != null)
                    foreach (string name in key.GetValueNames()) settings.Values[name] = key.GetValue(name);
            return settings;
        }

        public static void Apply4Story(LaunchOptions opt, FourStorySettings settings, int width, int height, bool windowed,
            string quality, string gameLanguage, Action<string> log)
        {
            // Validation comes before any value changes, so an invalid quality throws and leaves
            // both the registry and the dictionary untouched.
            CheckQuality(quality);
            settings.Values["Width"] = width;
            settings.Values["Height"] = height;
            settings.Values["Windowed"] = windowed ? 1 : 0;
            settings.Values["Quality"] = quality;
            // A null gameLanguage keeps the stored Language value instead of clearing it.
            if (gameLanguage != null) settings.GameLanguage = gameLanguage;
            settings.Save();
            log?.Invoke("4Story-Einstellungen: " + width + "x" + height + (windowed ? " Fenster " : " Vollbild ") + quality
                + (gameLanguage != null ? " Sprache " + gameLanguage : ""));
        }

        // Die Master-Lautstaerke bleibt, wie sie ist; speichern muss der Aufrufer.
        public static void ApplySound4Story(FourStorySettings settings, FourStorySound sound)
        {
            // Only the dictionary changes here. MasterVolume is never written, so a value read by
            // ReadSound4Story stays as it was.
            settings.Values["MusicVolume"] = Clamp(sound.MusicPercent);
            settings.Values["EffectsVolume"] = Clamp(sound.EffectsPercent);
            settings.Values["SoundMute"] = sound.Muted ? 1 : 0;
        }

        /// <summary>
        /// Missing values default to 100 percent volume and unmuted. A stored MasterVolume is read
        /// back without being clamped.
        /// </summary>
        public static FourStorySound ReadSound4Story(FourStorySettings settings) => new FourStorySound
        {
            MasterPercent = Number(settings.Values, "MasterVolume", 100),
            MusicPercent = Number(settings.Values, "MusicVolume", 100),
            EffectsPercent = Number(settings.Values, "EffectsVolume", 100),
            Muted = Number(settings.Values, "SoundMute", 0) != 0
        };

        public static void Apply(LaunchOptions opt, GameConfig config, int width, int height, bool windowed, string quality, Action<string> log)
        {
            CheckQuality(quality);
            // Numbers are written with the invariant culture so that Number can parse them back
            // the same way on any locale.
            config.Values["Width"] = width.ToString(CultureInfo.InvariantCulture);
            config.Values["Height"] = height.ToString(CultureInfo.InvariantCulture);
            config.Values["Windowed"] = windowed ? "1" : "0";
            config.Values["Quality"] = quality;
            config.Save();
            log?.Invoke("game.ini: " + width + "x" + height + (windowed ? " Fenster " : " Vollbild ") + quality);
        }

        /// <summary>
        /// Clamps both levels to 0..100 (150 becomes "100", -5 becomes "0"). The config is not
        /// saved here.
        /// </summary>
        public static void ApplySound(LaunchOptions opt, GameConfig config, SoundSettings sound)
        {
            config.Values["Music"] = Clamp(sound.MusicPercent).ToString(CultureInfo.InvariantCulture);
            config.Values["Voice"] = Clamp(sound.VoiceLevel).ToString(CultureInfo.InvariantCulture);
            config.Values["Mute"] = sound.Muted ? "1" : "0";
        }

        public static SoundSettings ReadSound(LaunchOptions opt, GameConfig config) => new SoundSettings
        {
            MusicPercent = Number(config.Values, "Music", 100),
            VoiceLevel = Number(config.Values, "Voice", 100),
            Muted = Number(config.Values, "Mute", 0) != 0
        };

        /// <summary>
        /// Only the exact lowercase words low, medium and high pass; "High" or null throw
        /// ArgumentException.
        /// </summary>
        private static void CheckQuality(string quality)
        {
            if (quality != "low" && quality != "medium" && quality != "high")
                throw new ArgumentException("Qualitaet muss low, medium oder high sein: " + quality);
        }

        private static int Clamp(int percent) => Math.Max(0, Math.Min(100, percent));

        /// <summary>
        /// A missing key gives the fallback. A present value is converted with the invariant
        /// culture: a registry DWORD or a string like "80" gives 80, and a non-numeric string
        /// throws FormatException.
        /// </summary>
        private static int Number<T>(Dictionary<string, T> values, string key, int fallback) =>
            values.TryGetValue(key, out T v) ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : fallback;
    }
}
