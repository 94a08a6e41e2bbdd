/*
 * Tests the Installer. Classify sorts a start folder into Temp, Loose or Installed from its
 * location, its name, a client exe or an install marker. Relocate copies the launcher and its ini
 * into a Veltedor-4Story subfolder. Uninstall refuses to touch a folder that holds neither client
 * nor launcher.
 */
using System;
using System.IO;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void ClassifyTellsTempInstalledAndLoose()
        {
            // An empty folder under the temp path counts as Temp.
            Assert.Equal(StartPlace.Temp, Installer.Classify(TempDir.Create(), "Launcher.exe", "4Story.exe"));
            // The other places must lie outside the temp folder, where a CI clone may itself lie.
            string root = TempDir.Create(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            try
            {
                // Local helper: creates a named subfolder under root and returns its full path.
                string Place(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
                string loose = Place("loose"), client = Place("client"), marked = Place("marked");
                File.WriteAllText(Path.Combine(client, "4Story.exe"), "");
                // MarkInstalled records the folder as installed; the shortcut is turned off so the
                // test creates nothing on the desktop.
                Installer.MarkInstalled(marked, Path.Combine(marked, "Launcher.exe"), createDesktopShortcut: false);

                // A folder with no client, no marker and an ordinary name is Loose; the name
                // Veltedor-4Story, a 4Story.exe or the marker each makes a folder Installed.
                Assert.Equal(StartPlace.Loose, Installer.Classify(loose, Path.Combine(loose, "Launcher.exe"), "4Story.exe"));
                Assert.Equal(StartPlace.Installed, Installer.Classify(Place("Veltedor-4Story"), "Launcher.exe", "4Story.exe"));
                Assert.Equal(StartPlace.Installed, Installer.Classify(client, "Launcher.exe", "4Story.exe"));
                Assert.Equal(StartPlace.Installed, Installer.Classify(marked, "Launcher.exe", "4Story.exe"));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void RelocateCopiesExeAndIni()
        {
            string dir = TempDir.Create(), exe = Path.Combine(dir, "Launcher.exe");
            File.WriteAllText(exe, "exe");
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "PatchUrl=http://127.0.0.1:1/");
            // Relocate copies the exe into dir\Veltedor-4Story, keeps its content and that of
            // launcher.ini, and returns the old folder through oldDir.
            string newExe = Installer.Relocate(exe, out string oldDir);
            Assert.Equal(dir, oldDir);
            Assert.Equal(Path.Combine(dir, "Veltedor-4Story", "Launcher.exe"), newExe);
            Assert.Equal("exe", File.ReadAllText(newExe));
            Assert.Equal("PatchUrl=http://127.0.0.1:1/", File.ReadAllText(Path.Combine(dir, "Veltedor-4Story", "launcher.ini")));
        }

        [Fact]
        public void UninstallRefusesFolderWithoutClientOrLauncher()
        {
            string dir = TempDir.Create(), keep = Path.Combine(dir, "save.dat");
            File.WriteAllText(keep, "x");
            // The folder holds only save.dat and the launcher path points elsewhere, so Uninstall
            // throws and save.dat stays.
            Assert.Throws<InvalidOperationException>(() => Installer.Uninstall(dir, "/anderswo/Launcher.exe", "4Story.exe"));
            Assert.True(File.Exists(keep));
        }
    }
}
