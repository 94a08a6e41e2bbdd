using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    // Every test here uses the registry (Mono keeps HKCU in files); each removes what it wrote.
    public class GameSettingsTests : IDisposable
    {
        const string Key = @"Software\Veltedor\4Story";
        readonly LaunchOptions _opt;

        public GameSettingsTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            string dir = TempDir.Create();
            _opt = new LaunchOptions { BaseDir = dir, Config = LauncherConfig.Load(dir) };
        }

        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(Key, false);

        [Fact]
        public void Apply4StoryWritesSettingsAndRejectsBadQuality()
        {
            var log = new List<string>();
            GameSettings.Apply4Story(_opt, GameSettings.Load4Story(_opt), 1920, 1080, false, "high", "de", log.Add);
            Assert.Throws<ArgumentException>(() =>
                GameSettings.Apply4Story(_opt, GameSettings.Load4Story(_opt), 800, 600, true, "ultra", null, null));
            var values = GameSettings.Load4Story(_opt).Values;
            Assert.Equal(1920, values["Width"]);
            Assert.Equal(1080, values["Height"]);
            Assert.Equal(0, values["Windowed"]);
            Assert.Equal("high", values["Quality"]);
            Assert.Equal("de", values["Language"]);
            Assert.Single(log);
        }

        [Fact]
        public void Sound4StoryRoundTripsAndKeepsMasterVolume()
        {
            FourStorySettings settings = GameSettings.Load4Story(_opt);
            Assert.Equal(100, GameSettings.ReadSound4Story(settings).MasterPercent);
            settings.Values["MasterVolume"] = 40;
            GameSettings.ApplySound4Story(settings, new FourStorySound { MusicPercent = 150, EffectsPercent = 30, Muted = true });
            settings.Save();
            FourStorySound sound = GameSettings.ReadSound4Story(GameSettings.Load4Story(_opt));
            Assert.Equal(40, sound.MasterPercent);
            Assert.Equal(100, sound.MusicPercent);
            Assert.Equal(30, sound.EffectsPercent);
            Assert.True(sound.Muted);
        }

        [Fact]
        public void GameLanguageIsSaved()
        {
            FourStorySettings settings = GameSettings.Load4Story(_opt);
            settings.GameLanguage = "en";
            settings.Save();
            Assert.Equal("en", GameSettings.Load4Story(_opt).GameLanguage);
        }

        [Fact]
        public void LanguageFromLocaleFillsLanguageAndSeedsPatchPathOnce()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                GameSettings.LanguageFromLocale(_opt, seedPatchPath: false);
                Assert.Equal("de", _opt.Config.Language);
                Assert.False(GameSettings.Load4Story(_opt).Values.ContainsKey("PatchPath"));

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                _opt.Config.Language = "";
                GameSettings.LanguageFromLocale(_opt, seedPatchPath: true);
                Assert.Equal("en", _opt.Config.Language);
                Assert.Equal(_opt.BaseDir, GameSettings.Load4Story(_opt).Values["PatchPath"]);

                string first = _opt.BaseDir;
                _opt.BaseDir = TempDir.Create();
                GameSettings.LanguageFromLocale(_opt, seedPatchPath: true);
                Assert.Equal(first, GameSettings.Load4Story(_opt).Values["PatchPath"]);
            }
            finally { Thread.CurrentThread.CurrentUICulture = culture; }
        }

        [Fact]
        public void GameConfigRoundTripsThroughGameIni()
        {
            GameSettings.Apply(_opt, GameConfig.Load(_opt.BaseDir), 1280, 720, true, "low", null);
            GameConfig config = GameConfig.Load(_opt.BaseDir);
            GameSettings.ApplySound(_opt, config, new SoundSettings { MusicPercent = 70, VoiceLevel = -5, Muted = true });
            config.Save();
            config = GameConfig.Load(_opt.BaseDir);
            Assert.Equal("1280", config.Values["Width"]);
            Assert.Equal("1", config.Values["Windowed"]);
            SoundSettings sound = GameSettings.ReadSound(_opt, config);
            Assert.Equal(70, sound.MusicPercent);
            Assert.Equal(0, sound.VoiceLevel);
            Assert.True(sound.Muted);
        }

        [Fact]
        public void PrepareStartSetsCompatLayerOnlyForExistingClient()
        {
            const string layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
            string client = Path.Combine(_opt.BaseDir, "4Story.exe"), missing = Path.Combine(_opt.BaseDir, "fehlt.exe");
            File.WriteAllText(client, "");
            FourStory.PrepareStart(_opt.BaseDir, client, null);
            FourStory.PrepareStart(_opt.BaseDir, missing, null);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(layers, true))
                try
                {
                    Assert.Equal("~ HIGHDPIAWARE", key.GetValue(client));
                    Assert.Null(key.GetValue(missing));
                }
                finally { key.DeleteValue(client, false); }
        }

        [Fact]
        public void CleanupForbiddenRemovesInjectorsOnly()
        {
            foreach (string name in new[] { "hack.ASI", "d3d9.dll", "winmm.dll", "4Story.exe", "data.dll" })
                File.WriteAllText(Path.Combine(_opt.BaseDir, name), "");
            var log = new List<string>();
            FourStory.CleanupForbidden(_opt.BaseDir, log.Add);
            Assert.Equal(new[] { "4Story.exe", "data.dll" }, Array.ConvertAll(Directory.GetFiles(_opt.BaseDir), Path.GetFileName));
            Assert.Contains("Verbotene Datei entfernt: d3d9.dll", log);
        }
    }
}
