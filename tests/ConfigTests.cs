/*
 * Checks how LauncherConfig.Load parses launcher.ini and falls back to defaults when the file is
 * missing, and pins LaunchToken.Create to a fixed expected string.
 */
using System.IO;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadReadsKeysCaseInsensitiveAndKeepsMirrorOrder()
        {
            string dir = TempDir.Create();
            File.WriteAllText(Path.Combine(dir, "launcher.ini"),
                "; Kommentar\n# auch\nCLIENTEXE=Game.exe\nlanguage = en\nPatchUrl=http://a/\npatchurl=http://b/\nLoginServer=127.0.0.1:7000\n");
            LauncherConfig c = LauncherConfig.Load(dir);
            Assert.Equal("Game.exe", c.ClientExe);
            Assert.Equal("en", c.Language);
            Assert.Equal(new[] { "http://a/", "http://b/" }, c.PatchMirrors);
            Assert.Equal("127.0.0.1:7000", c.LoginServer);

            // A fresh folder has no launcher.ini, so the defaults apply.
            LauncherConfig defaults = LauncherConfig.Load(TempDir.Create());
            Assert.Equal("4Story.exe", defaults.ClientExe);
            Assert.Empty(defaults.PatchMirrors);
        }

        [Fact]
        public void LaunchTokenMatchesKnownAnswer()
        {
            // The expected value is the timestamp, a dot and a hex digest, so any change to how
            // the token is built breaks this test.
            Assert.Equal("1700000000.5a5893af5576dbb795146f53748f08e3e9de2981478dd0bf5bc977b9f8c0db8f",
                LaunchToken.Create(1700000000, new byte[] { 0x00, 0x11, 0x22, 0x33 }));
        }
    }
}
