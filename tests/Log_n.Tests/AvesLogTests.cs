/*
 * Tests how the shared logger reads its registry settings. Each test writes the SqlLog values into
 * the per-user key, runs logInit, and checks the files created in the test folder and any values
 * written back to the key. The constructor clears the key and moves the current folder into the
 * temporary folder. Dispose closes the shared instance and undoes both changes, so the next test
 * starts clean.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Log_n.Tests
{
    /// <summary>
    /// logInit through the shared instance, with the registry key written by each test. All of
    /// these share the key and the current folder, so they stay in one class and run one by one.
    /// </summary>
    public class AvesLogTests_c : tmpDir_c
    {
        const string KEY = "Software\\Braranex\\Aves\\Sql";
        /// <summary>
        /// This is captured when the object is created, before the constructor changes the current
        /// folder, so Dispose can restore it.
        /// </summary>
        readonly string savedDir = Environment.CurrentDirectory;

        public AvesLogTests_c()
        {
            // Passing false means a missing key is not an error, so the first test can run on a
            // machine with no key.
            Registry.CurrentUser.DeleteSubKeyTree(KEY, false);
            // Relative log paths such as "./rel" and the default "Log" folder then resolve inside
            // the temporary folder.
            Environment.CurrentDirectory = dir;
        }

        public override void Dispose()
        {
            AvesLogInstance_c.gLog.Close();
            Environment.CurrentDirectory = savedDir;
            Registry.CurrentUser.DeleteSubKeyTree(KEY, false);
            base.Dispose();
        }

        /// <summary>
        /// Flags are stored as an int value and the path as a string. CreateSubKey also opens the
        /// key when it already exists.
        /// </summary>
        void writeKey(int flags, string path)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
            {
                k.SetValue("SqlLogFlags", flags);
                k.SetValue("SqlLogPath", path);
            }
        }

        [Fact]
        public void logInit_WritesTheCheckPointInTheRegistryPath()
        {
            AvesLog log = AvesLogInstance_c.gLog;

            writeKey(log2File.LOGCFG_LOG_ENABLED, Path.Combine(dir, "abs"));
            Assert.Equal(log2File.LOG_OK, log.logInit("t"));
            log.Close();
            // The same logInit checkpoint line at level 9999 is expected for both an absolute path
            // and a relative one.
            Assert.Equal(new[] { "9999;DEBUG;logInit;0;;checkPoint" }, File.ReadAllLines(Path.Combine(dir, "abs", "t.csv")));

            writeKey(log2File.LOGCFG_LOG_ENABLED, "./rel");
            Assert.Equal(log2File.LOG_OK, log.logInit("t"));
            log.Close();
            Assert.Equal(new[] { "9999;DEBUG;logInit;0;;checkPoint" }, File.ReadAllLines(Path.Combine(dir, "rel", "t.csv")));
        }

        [Fact]
        public void logInit_PastAutoOffDate_TurnsLoggingOffInTheRegistry()
        {
            // Only the enabled bit should change, so the expected registry value below is these
            // flags with that one bit cleared.
            int flags = log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_AUTO_OFF | log2File.LOGCFG_HEADER;
            writeKey(flags, dir);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
                k.SetValue("SqlLogAutoOffDate", "200001010000");

            Assert.Equal(log2File.LOG_OK, AvesLogInstance_c.gLog.logInit("t"));

            Assert.False(AvesLogInstance_c.gLog.WillWrite(9999));
            // Logging is switched off during logInit, so no log file is created at all.
            Assert.Empty(Directory.GetFiles(dir));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KEY))
                Assert.Equal(flags & ~log2File.LOGCFG_LOG_ENABLED, (int)k.GetValue("SqlLogFlags"));
        }

        [Fact]
        public void logInit_WithoutKey_LeavesLoggingOff()
        {
            Assert.Equal(log2File.LOG_OK, AvesLogInstance_c.gLog.logInit());

            Assert.False(AvesLogInstance_c.gLog.WillWrite(9999));
            // GetFiles would throw if the folder were missing, so this also expects logInit to
            // create the default "Log" folder when no key exists.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "Log")));
        }
    }
}
