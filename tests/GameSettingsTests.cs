/*
 * Runs GameSettings and FourStory against the real current-user registry and a temp game folder.
 * The tests cover applying 4Story display settings, sound round trips, deriving the language from
 * the UI culture, the generic GameConfig path, the compatibility flag and removal of injector
 * files. Every test instance deletes the Veltedor\4Story key in its constructor and again in
 * Dispose, so leftovers from an earlier run cannot leak in. Load reads the stored settings again
 * each time, so the assertions see what was persisted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    // These tests use the registry (under Mono HKCU lies in files); each removes what it wrote.
    public class GameSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp BaseDir and
        /// an empty LauncherConfig.
        /// </summary>
        readonly LaunchOptions _opt = new LaunchOptions { BaseDir = TempDir.Create(), Config = new LauncherConfig() };

        /// <summary>
        /// Calling Dispose first clears keys left by an aborted run; passing false to
        /// DeleteSubKeyTree means a missing key does not throw.
        /// </summary>
        public GameSettingsTests() => Dispose();
        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\Veltedor\4Story", false);

        FourStorySettings Load() => GameSettings.Load4Story(_opt);

        [Fact]
        public void Apply4StoryWritesSettingsAndRejectsBadQuality()
        {
            // The valid call runs first; the second call uses quality ultra and throws, and the
            // reads below show the first values survived it.
            GameSettings.Apply4Story(_opt, Load(), 1920, 1080, false, "high", "de", null);
            Assert.Throws<ArgumentException>(() => GameSettings.Apply4Story(_opt, Load(), 800, 600, true, "ultra", null, null));
            FourStorySettings s = Load();
            // Windowed false is stored as 0, so the values read back as the numbers 1920, 1080 and
            // 0 plus the quality string.
            Assert.Equal(new object[] { 1920, 1080, 0, "high" }, new[] { s.Values["Width"], s.Values["Height"], s.Values["Windowed"], s.Values["Quality"] });
            Assert.Equal("de", s.GameLanguage);
        }

        [Fact]
        public void Sound4StoryRoundTripsAndKeepsMasterVolume()
        {
            FourStorySettings s = Load();
            s.Values["MasterVolume"] = 40;
            // Music 150 comes back as 100, effects stay at 30, and the MasterVolume of 40 set
            // directly is not changed by the sound call.
            GameSettings.ApplySound4Story(s, new FourStorySound { MusicPercent = 150, EffectsPercent = 30, Muted = true });
            // Save persists the changes before they are read back through a fresh Load.
            s.Save();
            FourStorySound sound = GameSettings.ReadSound4Story(Load());
            Assert.Equal(new[] { 40, 100, 30 }, new[] { sound.MasterPercent, sound.MusicPercent, sound.EffectsPercent });
            Assert.True(sound.Muted);
        }

        [Fact]
        public void LanguageFromLocaleFillsLanguageAndSeedsPatchPathOnlyOnce()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            // A de-DE UI culture yields de; with seedPatchPath false nothing is written to the
            // stored settings.
            GameSettings.LanguageFromLocale(_opt, seedPatchPath: false);
            Assert.Equal("de", _opt.Config.Language);
            Assert.Empty(Load().Values);

            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            _opt.Config.Language = "";
            string first = _opt.BaseDir;
            // fr-FR falls back to en, and the first seeding call stores BaseDir as PatchPath; the
            // second call with a new BaseDir must not overwrite it.
            GameSettings.LanguageFromLocale(_opt, seedPatchPath: true);
            _opt.BaseDir = TempDir.Create();
            GameSettings.LanguageFromLocale(_opt, seedPatchPath: true);
            // The culture is restored before the asserts, so a failing assert does not leave fr-FR
            // on the thread.
            Thread.CurrentThread.CurrentUICulture = culture;
            Assert.Equal("en", _opt.Config.Language);
            Assert.Equal(first, Load().Values["PatchPath"]);
        }

        [Fact]
        public void GameConfigRoundTripsThroughGameIni()
        {
            // On the GameConfig path values are kept as strings, so windowed true reads back as
            // "1" and the width as "1280".
            GameSettings.Apply(_opt, GameConfig.Load(_opt.BaseDir), 1280, 720, true, "low", null);
            GameConfig config = GameConfig.Load(_opt.BaseDir);
            // Voice level -5 is stored as 0, and the mute flag survives the save and reload.
            GameSettings.ApplySound(_opt, config, new SoundSettings { MusicPercent = 70, VoiceLevel = -5, Muted = true });
            config.Save();
            config = GameConfig.Load(_opt.BaseDir);
            SoundSettings sound = GameSettings.ReadSound(_opt, config);
            Assert.Equal(new[] { "1280", "1", "70", "0" }, new[] { config.Values["Width"], config.Values["Windowed"], config.Values["Music"], config.Values["Voice"] });
            Assert.Equal(70, sound.MusicPercent);
            Assert.True(sound.Muted);
        }

        [Fact]
        public void PrepareStartSetsCompatLayerOnlyForExistingClient()
        {
            string client = Path.Combine(_opt.BaseDir, "4Story.exe"), missing = client + ".fehlt";
            File.WriteAllText(client, "");
            // Only the existing client gets the Layers value ~ HIGHDPIAWARE; the missing path gets
            // no entry.
            FourStory.PrepareStart(_opt.BaseDir, client, null);
            FourStory.PrepareStart(_opt.BaseDir, missing, null);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true))
            {
                Assert.Equal("~ HIGHDPIAWARE", key.GetValue(client));
                Assert.Null(key.GetValue(missing));
                // This value lies outside the key that Dispose deletes, so the test removes it
                // here.
                key.DeleteValue(client);
            }
        }

        [Fact]
        public void CleanupForbiddenRemovesInjectorsOnly()
        {
            foreach (string name in new[] { "hack.ASI", "d3d9.dll", "winmm.dll", "4Story.exe", "data.dll" })
                File.WriteAllText(Path.Combine(_opt.BaseDir, name), "");
            // hack.ASI (upper-case extension), d3d9.dll and winmm.dll are removed, while the
            // client and other DLLs stay.
            FourStory.CleanupForbidden(_opt.BaseDir, null);
            Assert.Equal(new[] { "4Story.exe", "data.dll" }, Array.ConvertAll(Directory.GetFiles(_opt.BaseDir), Path.GetFileName));
        }
    }
}
