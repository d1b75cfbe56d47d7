/*
 * Tests log2File in isolation against a fresh temporary folder for each test. The tests cover how
 * Open names or reuses files and removes old ones. For Append they cover the header and columns,
 * level filtering, message formatting, separator escaping, size-limit rotation with its error
 * codes, and the profiler and global counter columns. Most tests open, append and close, then read
 * the file back and compare whole lines or regex patterns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Log_n.Tests
{
    /// <summary>
    /// Gives each test a folder of its own and removes it afterwards.
    /// </summary>
    public class tmpDir_c : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance gives every test its own folder, because xUnit creates the
        /// class again for each test.
        /// </summary>
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "Log_n_" + Guid.NewGuid().ToString("N"));

        public tmpDir_c() { Directory.CreateDirectory(dir); }

        public virtual void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The names are sorted so that comparisons do not depend on the order the file system
        /// returns them in.
        /// </summary>
        protected string[] fileNames(string folder)
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }
    }

    public class log2FileTests_c : tmpDir_c
    {
        /// <summary>
        /// This matches the counter time text. The hours may have any number of digits, followed by
        /// milliseconds and microseconds after the apostrophe.
        /// </summary>
        const string TIME = @"\d+:\d\d:\d\d\.\d{3}'\d{3}";

        /// <summary>
        /// Opens with the folder-plus-name overload at level 0 and with logging enabled, then
        /// returns the alphabetically last file name in the folder.
        /// </summary>
        string openOnce(string sub, string fileName, int flags)
        {
            log2File log = new log2File();
            Assert.Equal(log2File.LOG_OK, log.Open(Path.Combine(dir, sub), fileName, 0, log2File.LOGCFG_LOG_ENABLED | flags, -1, -1, ';'));
            log.Close();
            return fileNames(Path.Combine(dir, sub)).Last();
        }

        [Fact]
        public void Open_NamesTheFileAfterTheFlags()
        {
            string pid = Process.GetCurrentProcess().Id.ToString();

            // A timestamp flag adds 14 digits and the PID flag adds the process id. The second
            // timestamp flag alone adds 6 digits, and both together add 8. A ".csv" already in the
            // name is not doubled.
            Assert.Matches(@"^app_\d{14}_" + pid + @"\.csv$", openOnce("ts", "app", log2File.LOGCFG_OPEN_NEW_FILE_TIMESTAMP | log2File.LOGCFG_OPEN_NEW_FILE_PID));
            Assert.Matches(@"^app_\d{6}\.csv$", openOnce("ts2", "app", log2File.LOGCFG_OPEN_NEW_FILE_TIMESTAMP2));
            Assert.Matches(@"^app_\d{8}\.csv$", openOnce("both", "app.csv", log2File.LOGCFG_OPEN_NEW_FILE_TIMESTAMP | log2File.LOGCFG_OPEN_NEW_FILE_TIMESTAMP2));
            Assert.Equal("app.csv", openOnce("plain", "app", 0));

            // Opening twice with the same PID does not overwrite the first file: the second gets
            // an "A" after the PID.
            openOnce("pid", "app", log2File.LOGCFG_OPEN_NEW_FILE_PID);
            openOnce("pid", "app", log2File.LOGCFG_OPEN_NEW_FILE_PID);
            Assert.Equal(new[] { "app_" + pid + ".csv", "app_" + pid + "A.csv" }, fileNames(Path.Combine(dir, "pid")));
        }

        [Fact]
        public void Open_AppendSameFile_ReusesTheFileAndWritesTheHeaderOnce()
        {
            // With the same-file flag, both opens write into one PID-named file, and the header is
            // written only when the file is first created.
            int flags = log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_OPEN_NEW_FILE_PID | log2File.LOGCFG_APPEND_SAME_FILE | log2File.LOGCFG_HEADER;
            log2File log = new log2File();
            foreach (string msg in new[] { "one", "two" })
            {
                log.Open(dir, "app", 0, flags, -1, -1, ';');
                log.Append(500, -1, "arg", "loc", 1, "s", msg);
                log.Close();
            }

            string[] files = Directory.GetFiles(dir);
            Assert.Single(files);
            string[] lines = File.ReadAllLines(files[0]);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Level;", lines[0]);
            Assert.Equal("500;arg;loc;1;s;one", lines[1]);
            Assert.Equal("500;arg;loc;1;s;two", lines[2]);
        }

        [Fact]
        public void Open_NegativeArguments_LeaveLoggingOff()
        {
            string file = Path.Combine(dir, "off.csv");
            log2File log = new log2File();

            // This uses the single-path overload with level and flags set to -1. Logging stays
            // off: Append still returns LOG_OK but no file is ever created.
            Assert.Equal(log2File.LOG_OK, log.Open(file, -1, -1, -1, -1, ';'));
            Assert.Equal(log2File.LOG_OK, log.Append(9999, -1, "arg", "loc", 1, "s", "msg"));
            Assert.False(log.WillWrite(9999));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void Append_WritesHeaderAndColumns_SkipsLowerLevels()
        {
            string file = Path.Combine(dir, "a.csv");
            log2File log = new log2File();
            log.Open(file, 500, log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_HEADER | log2File.LOGCFG_LOG_ID | log2File.LOGCFG_TIMESTAMP, -1, -1, ';');

            Assert.Equal(log2File.LOG_OK, log.Append(500, -1, "arg", "loc", 1, "s", "msg"));
            // An entry below the open level is dropped silently. It also takes no log ID, so the
            // next written line gets ID 2.
            Assert.Equal(log2File.LOG_OK, log.Append(100, -1, "arg", "loc", 2, "s", "skipped"));
            Assert.Equal(log2File.LOG_OK, log.Append(600, -1, "arg", "loc", 3, "s", "{0} + {1}", 1, 2));
            log.Close();
            Assert.Equal(log2File.LOG_FILE_NOT_OPEN, log.Append(600, -1, "arg", "loc", 4, "s", "closed"));

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            // The header ends with a trailing separator, while data lines do not.
            Assert.Equal("logID;Date Time;Level;Argument;CodeLocation;intValue;strValue;Message;", lines[0]);
            Assert.Matches(@"^1;\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3};500;arg;loc;1;s;msg$", lines[1]);
            Assert.Matches(@"^2;[^;]+;600;arg;loc;3;s;1 \+ 2$", lines[2]);
        }

        [Fact]
        public void Append_ReplacesSeparatorAndLineBreaks()
        {
            string file = Path.Combine(dir, "sep.csv");
            log2File log = new log2File();
            log.Open(file, 0, log2File.LOGCFG_LOG_ENABLED, -1, -1, ';');

            log.Append(500, -1, "a;b", "l\nc", 1, "s;v", "m\r\n;x");
            log.Close();

            // Each separator, "\r" and "\n" becomes "^", so "m\r\n;x" turns into "m^^^x".
            Assert.Equal(new[] { "500;a^b;l^c;1;s^v;m^^^x" }, File.ReadAllLines(file));
        }

        [Fact]
        public void Append_LimitFileSize_RotatesIntoTheDashOneFile()
        {
            string file = Path.Combine(dir, "r.csv");
            log2File log = new log2File();
            // The backup name is the whole file name with "-1.csv" added, for example
            // "r.csv-1.csv".
            log.Open(file, 0, log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_HEADER | log2File.LOGCFG_LIMIT_FILE_SIZE, -1, 3, ';');

            for (int i = 0; i < 5; i++)
                log.Append(500, -1, "arg", "loc", i, "s", "msg è " + i);
            log.Close();

            string[] old = File.ReadAllLines(file + "-1.csv", Encoding.UTF8);
            string[] cur = File.ReadAllLines(file, Encoding.UTF8);
            // Five entries split into the backup, which holds the header plus entries 0 and 1, and
            // the current file, which holds a fresh header plus entries 2 to 4.
            Assert.Equal(3, old.Length);
            Assert.Equal("500;arg;loc;0;s;msg è 0", old[1]);
            Assert.Equal(4, cur.Length);
            Assert.Equal(old[0], cur[0]);
            Assert.Equal("500;arg;loc;2;s;msg è 2", cur[1]);
            // The current file is read as UTF-8 and its first three bytes are pinned, so the
            // recreated file must still begin with them.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3).ToArray());
        }

        [Fact]
        public void Append_LimitFileSize_FailedRotationReturnsAnError()
        {
            // The backup name cannot be deleted: the lines stay in the current file.
            string file = Path.Combine(dir, "r.csv");
            // A folder takes the backup name, so the rotation cannot replace it. Append still
            // returns LOG_OK and all three lines stay in r.csv.
            Directory.CreateDirectory(file + "-1.csv");
            log2File log = new log2File();
            log.Open(file, 0, log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_LIMIT_FILE_SIZE, -1, 1, ';');
            for (int i = 0; i < 3; i++)
                Assert.Equal(log2File.LOG_OK, log.Append(500, -1, "arg", "loc", i, "s", "msg"));
            log.Close();
            Assert.Equal(3, File.ReadAllLines(file).Length);

            // The log folder is gone: the file cannot be reopened.
            string sub = Path.Combine(dir, "sub");
            log.Open(Path.Combine(sub, "r.csv"), 0, log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_LIMIT_FILE_SIZE, -1, 1, ';');
            Directory.Delete(sub, true);
            // Only the first failed reopen reports LOG_OPEN_ERROR. The file then stays closed, and
            // later calls get LOG_FILE_NOT_OPEN.
            Assert.Equal(log2File.LOG_OPEN_ERROR, log.Append(500, -1, "arg", "loc", 1, "s", "msg"));
            Assert.Equal(log2File.LOG_FILE_NOT_OPEN, log.Append(500, -1, "arg", "loc", 2, "s", "msg"));
        }

        [Fact]
        public void Open_DeleteOldLogs_RemovesOnlyLogsOlderThanTheDaysToKeep()
        {
            foreach (string name in new[] { "app_old.csv", "app_recent.csv", "other.csv" })
                File.WriteAllText(Path.Combine(dir, name), name);
            File.SetLastWriteTime(Path.Combine(dir, "app_old.csv"), DateTime.Now.AddDays(-3));
            File.SetLastWriteTime(Path.Combine(dir, "app_recent.csv"), DateTime.Now.AddDays(-1));
            File.SetLastWriteTime(Path.Combine(dir, "other.csv"), DateTime.Now.AddDays(-3));

            log2File log = new log2File();
            // The logger keeps files for two days. app_old.csv is removed because it matches the
            // log name and is three days old. other.csv is kept despite its age because its name
            // does not match, and app.csv is the newly opened log.
            log.Open(dir, "app", 0, log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_DELETE_OLD_LOGS, 2, -1, ';');
            log.Close();

            Assert.Equal(new[] { "app.csv", "app_recent.csv", "other.csv" }, fileNames(dir));
        }

        [Fact]
        public void Append_WritesProfilerAndGlobalCounterColumns()
        {
            string file = Path.Combine(dir, "p.csv");
            log2File log = new log2File();
            log.Open(file, 0, log2File.LOGCFG_LOG_ENABLED | log2File.LOGCFG_PROFILER | log2File.LOGCFG_GLOBALCOUNTER, -1, -1, ';');

            foreach (int p in new[] { 0, 1, 2, -1 })
            {
                // The pause keeps consecutive entries apart in time before each profiler value is
                // logged.
                Thread.Sleep(5);
                log.Append(500, p, "arg", "loc", 1, "s", "msg");
            }
            log.Close();

            string[][] cols = File.ReadAllLines(file).Select(l => l.Split(';')).ToArray();
            Assert.All(cols, c => Assert.Matches("^" + TIME + "$", c[0]));
            // Profiler 0 writes a fixed counter-reset text, while 1 and 2 write their slot number
            // and an elapsed time.
            Assert.Equal("(0) Counter=0", cols[0][1]);
            Assert.Matches(@"^\(1\) " + TIME + "$", cols[1][1]);
            Assert.Matches(@"^\(2\) " + TIME + "$", cols[2][1]);
            // Profiler -1 leaves an empty column in place, so the level stays in the third column.
            Assert.Equal("", cols[3][1]);
            Assert.Equal("500", cols[3][2]);
        }
    }
}
