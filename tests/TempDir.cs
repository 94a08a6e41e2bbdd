/*
 * Creates a uniquely named launcher-test folder under the given parent, or under the system temp
 * path, and returns its path.
 */
using System;
using System.IO;

namespace SydeRel.Tests
{
    static class TempDir
    {
        public static string Create(string parent = null)
        {
            string dir = Path.Combine(parent ?? Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
