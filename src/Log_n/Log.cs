/*
 * Writes separator-delimited log lines to a file. A caller opens a file, whose name may be rebuilt
 * per run from a timestamp and the process ID, and then appends lines that pass a level check.
 * Each line has optional prefix columns (sequence ID, time, global counter, profiler interval) and
 * then six fixed columns, and separators and line breaks in text fields are replaced. When a line
 * limit is set, the file is rotated to a single backup, and old logs with the same base name are
 * deleted at open. A derived class reads its settings from the current user's registry and
 * resolves the folder, and a static holder keeps one shared instance.
 */
using System;
using System.IO;
using System.Text;

namespace Log_n
{
    public class log2File
    {
        // return values

        public const int LOG_OK = 0;
        public const int LOG_OPEN_ERROR = 1;
        public const int LOG_FILE_NOT_OPEN = 2;
        public const int LOG_READ_ERROR = 3;
        public const int LOG_WRITE_ERROR = 4;
        public const int LOG_NOMEM_ERROR = 5;
        public const int LOG_LEVEL_SKIP = 6;

        // log configuration flags to be passed in LogOpen

        public const int LOGCFG_LOG_ENABLED = 1;
        public const int LOGCFG_OPEN_NEW_FILE_TIMESTAMP = 2;
        public const int LOGCFG_OPEN_NEW_FILE_PID = 4;
        public const int LOGCFG_FLUSH = 8;
        public const int LOGCFG_DELETE_OLD_LOGS = 16;
        public const int LOGCFG_LIMIT_FILE_SIZE = 32;
        public const int LOGCFG_AUTO_OFF = 64;
        public const int LOGCFG_OPEN_NEW_FILE_TIMESTAMP2 = 128;
        public const int LOGCFG_APPEND_SAME_FILE = 256;

        public const int LOGCFG_TIMESTAMP = 65536;
        public const int LOGCFG_HEADER = 131072;
        public const int LOGCFG_LOG_ID = 262144;
        public const int LOGCFG_PROFILER = 524288;
        public const int LOGCFG_DUMP = 1048576 * 1;
        public const int LOGCFG_GLOBALCOUNTER = 1048576 * 2;

        /// <summary>
        /// Sums to 196662. It has no enabled bit, so opening with it alone, or with a negative
        /// flags value that falls back to it, opens no file.
        /// </summary>
        public const int LOGCFG_DEFAULT =
            LOGCFG_OPEN_NEW_FILE_TIMESTAMP |
            LOGCFG_OPEN_NEW_FILE_PID |
            LOGCFG_DELETE_OLD_LOGS |
            LOGCFG_LIMIT_FILE_SIZE |
            LOGCFG_TIMESTAMP |
            LOGCFG_HEADER;

        private const int LOGCFG_DELETE_OLD_LOGS_QT_DAYS = 21;
        private const int LOGCFG_LIMIT_FILE_SIZE_LINES = 1000;

        /// <summary>
        /// Null whenever no file is open. WriteEnabled reports LOG_FILE_NOT_OPEN in that state, and
        /// rotation also leaves it null when reopening fails.
        /// </summary>
        private StreamWriter m_fh;
        private int m_level;
        private int m_flags;
        private char m_sep;
        private string m_fName;
        private string m_fNameTmp;
        /// <summary>
        /// Counts lines written since the last successful rotation. The header is not counted, and
        /// Open does not reset it.
        /// </summary>
        private int m_qtLogLines;
        private int m_MaxqtLogLines;
        private int m_delOldLogsDays;
        /// <summary>
        /// Incremented before each line is written, so the first line gets ID 1. It keeps counting
        /// across Open calls and rotations.
        /// </summary>
        private int m_logID;

        // profiling counter

        private counter_c cnt;

        // flags

        public int Flags { get { return m_flags; } }

        /// <summary>
        /// Flags start at 0, so until Open sets the enabled bit, every Append is filtered out and
        /// returns LOG_OK.
        /// </summary>
        public log2File()
        {
            m_fh = null;
            m_level = 0;
            m_flags = 0;
            m_sep = ';';
            m_fName = null;
            m_fNameTmp = null;
            m_logID = 0;
            m_delOldLogsDays = LOGCFG_DELETE_OLD_LOGS_QT_DAYS;
            m_qtLogLines = 0;
            m_MaxqtLogLines = LOGCFG_LIMIT_FILE_SIZE_LINES;

            // Slot 0 of the counter set serves the profiler column and slot 1 the global counter
            // column. The resolution values returned here are discarded.
            cnt = new counter_c();
            int pResolutionM, pResolutionE, pQt;
            cnt.initCounters(out pResolutionM, out pResolutionE, out pQt);
        }

        /// <summary>
        /// Only closes the writer, and the object can be opened again afterwards.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Formats 1 and 2 end with the separator because they become a column. Formats 0, 10 and
        /// 11 have none because they go inside file names. Any other format gives an empty string.
        /// </summary>
        private void getTimeStamp(int tFormat, out string strTimeStamp)
        {
            switch (tFormat)
            {
                case 2: strTimeStamp = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff}", DateTime.Now) + m_sep; break;
                case 1: strTimeStamp = string.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now) + m_sep; break;
                case 0: strTimeStamp = string.Format("{0:yyyyMMddHHmmss}", DateTime.Now); break;
                case 10: strTimeStamp = string.Format("{0:yyyyMMdd}", DateTime.Now); break;
                case 11: strTimeStamp = string.Format("{0:yyyyMM}", DateTime.Now); break;
                default: strTimeStamp = ""; break;
            }
        }

        private void getPid(out string strPid)
        {
            strPid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
        }

        public int Open(string path, string fileName, int level, int flags, int logKeepQtDays, int logLimitSizeLines, char sep)
        {
            string fpath = path;
            if (!(fpath.EndsWith("\\") || fpath.EndsWith("/")))
                fpath += '\\';
            // The placeholder file name is appended only so that GetDirectoryName returns path
            // itself, e.g. "C:\Logs" becomes "C:\Logs\$$fname$$.csv" and yields "C:\Logs".
            fpath += "$$fname$$.csv";

            string dirName = Path.GetDirectoryName(fpath);
            string filenameNoExt = Path.GetFileNameWithoutExtension(fileName);
            string filenameExt = Path.GetExtension(fileName);
            // Only the name part of fileName is kept, and ".csv" is added when it has no
            // extension, so "app" gives "C:\Logs\app.csv" while "app.log" keeps ".log".
            if (filenameExt.Length == 0) filenameExt = ".csv";

            fpath = dirName + "\\" + filenameNoExt + filenameExt;

            return Open(fpath, level, flags, logKeepQtDays, logLimitSizeLines, sep);
        }

        /// <summary>
        /// Stores the settings first, so WriteEnabled uses them even when logging is disabled and
        /// no file is opened. A negative flags, keep-days or line-limit value picks the built-in
        /// default. Zero is kept as it is, so a limit of 0 rotates on every line, and 0 days
        /// deletes every matching file last written before now.
        /// </summary>
        public int Open(string fullFileName, int level, int flags, int logKeepQtDays, int logLimitSizeLines, char sep)
        {
            m_level = level;
            m_flags = flags;
            m_delOldLogsDays = logKeepQtDays;
            m_MaxqtLogLines = logLimitSizeLines;
            m_sep = sep;

            if (m_flags < 0)
                m_flags = LOGCFG_DEFAULT;

            if (m_delOldLogsDays < 0)
                m_delOldLogsDays = LOGCFG_DELETE_OLD_LOGS_QT_DAYS;

            if (m_MaxqtLogLines < 0)
                m_MaxqtLogLines = LOGCFG_LIMIT_FILE_SIZE_LINES;

            // Returning here leaves any writer from an earlier Open still open, but WriteEnabled
            // then filters out every line because the enabled bit is off.
            if ((m_flags & LOGCFG_LOG_ENABLED) == 0)
                return LOG_OK;

            // Old logs are deleted before the new file is created, so the file about to be opened
            // is never a candidate. Only this log's files whose last write is older than the
            // cutoff are removed, e.g. with 21 days, those untouched for more than 21 days.
            if ((flags & LOGCFG_DELETE_OLD_LOGS) != 0)
                deleteOldLogs(fullFileName, m_delOldLogsDays);

            // Any earlier writer is closed so the object holds a single file from here on.
            Close();

            string logFilename;
            if ((m_flags & (
                LOGCFG_OPEN_NEW_FILE_TIMESTAMP |
                LOGCFG_OPEN_NEW_FILE_TIMESTAMP2 |
                LOGCFG_OPEN_NEW_FILE_PID)) != 0)
            {
                string logAddendum;
                string dirName = Path.GetDirectoryName(fullFileName);
                string filenameNoExt = Path.GetFileNameWithoutExtension(fullFileName);
                string filenameExt = Path.GetExtension(fullFileName);

                logAddendum = filenameNoExt + "_";

                // With one timestamp flag the name gets "yyyyMMddHHmmss" or "yyyyMM", and with
                // both it gets "yyyyMMdd", giving a new file per run, per month or per day. For
                // example, base "app" with both flags and PID 1234 gives
                // "app_<yyyyMMdd>_1234.csv".
                switch (m_flags & (LOGCFG_OPEN_NEW_FILE_TIMESTAMP | LOGCFG_OPEN_NEW_FILE_TIMESTAMP2))
                {
                    case LOGCFG_OPEN_NEW_FILE_TIMESTAMP:
                        string strTimeStamp;
                        getTimeStamp(0, out strTimeStamp);
                        logAddendum += strTimeStamp;
                        break;
                    case LOGCFG_OPEN_NEW_FILE_TIMESTAMP2:
                        getTimeStamp(11, out strTimeStamp);
                        logAddendum += strTimeStamp;
                        break;
                    case (LOGCFG_OPEN_NEW_FILE_TIMESTAMP | LOGCFG_OPEN_NEW_FILE_TIMESTAMP2):
                        getTimeStamp(10, out strTimeStamp);
                        logAddendum += strTimeStamp;
                        break;
                }

                // The extra underscore goes in only when both a timestamp and the PID are present.
                // With the PID alone the name is "app_1234.csv".
                if ((m_flags & (LOGCFG_OPEN_NEW_FILE_TIMESTAMP | LOGCFG_OPEN_NEW_FILE_TIMESTAMP2)) != 0 &&
                    (m_flags & LOGCFG_OPEN_NEW_FILE_PID) != 0)
                    logAddendum += "_";

                if ((m_flags & LOGCFG_OPEN_NEW_FILE_PID) != 0)
                {
                    string strPid;
                    getPid(out strPid);
                    logAddendum += strPid;
                }


                logFilename = dirName + "\\" + logAddendum + filenameExt;

                // With append-same-file the computed name is used as it is, so later runs that
                // land on the same name add to that file, and printHeader writes no header when
                // the file already has content.
                if ((m_flags & LOGCFG_APPEND_SAME_FILE) != 0)
                {
                    // NOP
                }
                else
                {
                    // in case we have multiple logger threads, we ensure avoiding potential name collision
                    for (int i = 1; i <= 26 && File.Exists(logFilename); i++)
                    {
                        // When the dated name already exists, up to 26 letter suffixes are tried,
                        // 'A' to 'Z', e.g. "app_20240101120000_1234A.csv". After 26 tries the last
                        // candidate is used even if it exists, and since the writer appends, lines
                        // then go after its content.
                        logFilename = dirName + "\\" + logAddendum + ((char)('A' - 1 + i)).ToString() + filenameExt;
                    }
                }
            }
            else
            {
                // userspecified filename
                logFilename = fullFileName;
            }

            m_fName = logFilename;
            // Backup name used by rotation: the current name plus "-1.csv", e.g.
            // "app_1234.csv-1.csv".
            m_fNameTmp = logFilename + "-1.csv";

            try
            {
                // Creates the folder if needed. Any failure here or in opening the writer yields
                // LOG_OPEN_ERROR and leaves m_fh null.
                Directory.CreateDirectory(Path.GetDirectoryName(logFilename));
                // The file is opened for append.
                m_fh = new StreamWriter(logFilename, true, Encoding.UTF8);
            }
            catch
            {
                return LOG_OPEN_ERROR;
            }

            // Written right after opening, so the header is the file's first line unless the file
            // is being appended to and already has content.
            printHeader();

            return LOG_OK;
        }

        /// <summary>
        /// Writes the column names in the same order as _Append writes its columns: optional ID,
        /// time, global counter and profiler, then the six fixed columns. Both methods must change
        /// together. Always returns true.
        /// </summary>
        private bool printHeader()
        {
            if ((m_flags & LOGCFG_HEADER) == 0)
                return true;

            if ((m_flags & LOGCFG_APPEND_SAME_FILE) != 0)
            {
                // The append stream's length is the existing file size, so a non-empty file keeps
                // its single header.
                if (m_fh.BaseStream.Length > 0)
                    return true;
            }

            if ((m_flags & LOGCFG_LOG_ID) != 0)
                m_fh.Write("logID{0}", m_sep);

            if ((m_flags & LOGCFG_TIMESTAMP) != 0)
                m_fh.Write("Date Time{0}", m_sep);

            if ((m_flags & LOGCFG_GLOBALCOUNTER) != 0)
                m_fh.Write("gCounter(h:m:s.mmm'uuu){0}", m_sep);

            if ((m_flags & LOGCFG_PROFILER) != 0)
                m_fh.Write("Profiler(h:m:s.mmm'uuu){0}", m_sep);

            m_fh.Write("Level{0}", m_sep);
            m_fh.Write("Argument{0}", m_sep);
            m_fh.Write("CodeLocation{0}", m_sep);
            m_fh.Write("intValue{0}", m_sep);
            m_fh.Write("strValue{0}", m_sep);
            m_fh.Write("Message{0}", m_sep);
            m_fh.WriteLine();

            return true;
        }

        private bool isOpen()
        {
            return (m_fh != null);
        }

        /// <summary>
        /// A second call does nothing because m_fh is set to null. Afterwards, WriteEnabled reports
        /// LOG_FILE_NOT_OPEN as long as the enabled bit is still set.
        /// </summary>
        public void Close()
        {
            if (m_fh != null)
            {
                m_fh.Close();
                m_fh = null;
            }
        }

        /// <summary>
        /// Without LOGCFG_FLUSH, lines stay buffered in the writer until this call, a rotation or
        /// Close.
        /// </summary>
        public void Flush()
        {
            if (m_fh != null)
                m_fh.Flush();
        }

        private int getLogID() { return m_logID; }

        private int getLevel() { return m_level; }

        private void setLevel(int level)
        {
            m_level = level;
        }

        /// <summary>
        /// Rebuilds the string once for each replaced character. A null argument makes IndexOf
        /// throw, and the call sits outside any try, so callers must pass empty strings rather than
        /// null.
        /// </summary>
        private bool _removeSeparator(ref string inStr)
        {
            int f;

            foreach (char c in new char[] { m_sep, '\n', '\r' })
            {
                f = inStr.IndexOf(c);
                while (f >= 0)
                {
                    // Separator, CR and LF are each replaced by '^', so a message always stays on
                    // one line with a fixed column count.
                    inStr = inStr.Substring(0, f) + '^' + inStr.Substring(f + 1);
                    f = inStr.IndexOf(c);
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces characters in place, checking each position against the separator, LF and CR.
        /// For example, with ';' the message "a;b\nc" becomes "a^b^c".
        /// </summary>
        private bool _removeSeparator(ref StringBuilder inStr)
        {
            for (int i = 0; i < inStr.Length; i++)
            {
                foreach (char c in new char[] { m_sep, '\n', '\r' })
                {
                    if (inStr[i] == c)
                    {
                        inStr[i] = '^';
                        break;
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Assumes WriteEnabled has already returned LOG_OK, so m_fh is open. The line count and ID
        /// advance before rotation and writing, so a line that fails still uses up its ID. On
        /// LOG_WRITE_ERROR, any prefix columns already written stay in the file.
        /// </summary>
        private int _Append(uint level, int performanceCounter, string argumentDescr, string codeLocationDescr, int value, string strValue, StringBuilder msg)
        {
            m_qtLogLines++;

            m_logID++;

            // Rotation is checked before the line is written. With a limit of 1000, the count
            // reaches 1000 on the 1000th line, the file is rotated holding 999 lines, and that
            // line starts the new file. After the reset, each later file holds 1000 lines.
            if ((m_flags & LOGCFG_LIMIT_FILE_SIZE) != 0)
            {
                int ret = limitFileSize();
                if (ret != 0)
                    return ret;
            }

            string strTimestamp;

            if ((m_flags & LOGCFG_LOG_ID) != 0)
            {
                try
                {
                    m_fh.Write("{0}{1}", m_logID, m_sep);
                }
                catch
                {
                    return LOG_WRITE_ERROR;
                }
            }

            if ((m_flags & LOGCFG_TIMESTAMP) != 0)
            {
                getTimeStamp(2, out strTimestamp);
                try
                {
                    m_fh.Write(strTimestamp);
                }
                catch
                {
                    return LOG_WRITE_ERROR;
                }
            }

            // Slot 1 is never started, so its start stays 0 from initCounters, and this column
            // shows the raw performance counter value converted to hours, minutes, seconds,
            // milliseconds and microseconds.
            if ((m_flags & LOGCFG_GLOBALCOUNTER) != 0)
            {
                int hours, minutes, seconds, millisec, microsec;
                cnt.lapCounter(1);
                cnt.readCounter_I(1, out hours, out minutes, out seconds, out millisec, out microsec);
                try
                {
                    m_fh.Write("{0}:{1:00}:{2:00}.{3:000}'{4:000}{5}", hours, minutes, seconds, millisec, microsec, m_sep);
                }
                catch
                {
                    return LOG_WRITE_ERROR;
                }
            }

            // performanceCounter picks the action on slot 0. A 0 restarts it, a 1 shows the time
            // since the restart, and a 2 shows the time since the previous mark and moves the
            // window on. For example, a restart at 0 ms, then 1 at 5 ms shows 5 ms, then 2 at 8 ms
            // shows 3 ms. A -1 or any other value writes an empty column, so the column count
            // stays the same.
            if ((m_flags & LOGCFG_PROFILER) != 0)
            {
                switch (performanceCounter)
                {
                    case 0:
                        cnt.startCounter(0);
                        try
                        {
                            m_fh.Write("({0}) Counter=0{1}", performanceCounter, m_sep);
                        }
                        catch
                        {
                            return LOG_WRITE_ERROR;
                        }
                        break;
                    case 1:
                    case 2:
                        if (performanceCounter == 1)
                            cnt.lapCounter(0);
                        else
                            cnt.stopStartCounter(0);

                        int hours, minutes, seconds, millisec, microsec;

                        cnt.readCounter_I(0, out hours, out minutes, out seconds, out millisec, out microsec);

                        try
                        {
                            m_fh.Write("({0}) {1}:{2:00}:{3:00}.{4:000}'{5:000}{6}", performanceCounter, hours, minutes, seconds, millisec, microsec, m_sep);
                        }
                        catch
                        {
                            return LOG_WRITE_ERROR;
                        }
                        break;
                    case -1:
                    default:
                        try
                        {
                            m_fh.Write("{0}", m_sep);
                        }
                        catch
                        {
                            return LOG_WRITE_ERROR;
                        }
                        break;
                }
            }

            // argumentDescr, codeLocationDescr, strValue and msg are sanitized only after the
            // optional prefix columns, just before the fixed columns are written.
            _removeSeparator(ref argumentDescr);
            _removeSeparator(ref codeLocationDescr);
            _removeSeparator(ref strValue);
            _removeSeparator(ref msg);

            try
            {
                // The separator sits at index {0}, so the fixed columns come out as level,
                // argument, location, value, strValue and message, with no trailing separator.
                m_fh.WriteLine("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}", m_sep, level, argumentDescr, codeLocationDescr, value, strValue, msg);
            }
            catch
            {
                return LOG_WRITE_ERROR;
            }

            if ((m_flags & LOGCFG_FLUSH) != 0)
                m_fh.Flush();

            return LOG_OK;
        }

        /// <summary>
        /// LOG_LEVEL_SKIP becomes LOG_OK, so callers treat a filtered line as success.
        /// LOG_FILE_NOT_OPEN is passed through.
        /// </summary>
        public int Append(uint level, int performanceCounter, string argumentDescr, string codeLocationDescr, int value, string strValue, string msg)
        {
            int ret = WriteEnabled(level);
            if (ret == LOG_LEVEL_SKIP)
                return LOG_OK;
            else if (ret != LOG_OK)
                return ret;

            StringBuilder strMsg = new StringBuilder(msg);

            return _Append(level, performanceCounter, argumentDescr, codeLocationDescr, value, strValue, strMsg);
        }

        /// <summary>
        /// The message is formatted only after the level check, so filtered lines cost no
        /// formatting. Placeholders that don't match vl make string.Format throw FormatException.
        /// </summary>
        public int Append(uint level, int performanceCounter, string argumentDescr, string codeLocationDescr, int value, string strValue, string msgFormatter, params object[] vl)
        {
            int ret = WriteEnabled(level);
            if (ret == LOG_LEVEL_SKIP)
                return LOG_OK;
            else if (ret != LOG_OK)
                return ret;

            StringBuilder strMsg = new StringBuilder(string.Format(msgFormatter, vl));

            return _Append(level, performanceCounter, argumentDescr, codeLocationDescr, value, strValue, strMsg);
        }

        /// <summary>
        /// Writes nothing unless LOGCFG_DUMP is set and the level check passes. The strValue column
        /// is replaced by a byte-count description, and the message holds entries in groups of ten,
        /// each group labelled with its 1-based range.
        /// </summary>
        private int Dump(uint level, int performanceCounter, string argumentDescr, string codeLocationDescr, int value, string strValue, string pBuffer)
        {
            int ret = WriteEnabled(level);

            if (ret == LOG_LEVEL_SKIP)
                return LOG_OK;
            else if (ret != LOG_OK)
                return ret;

            if ((m_flags & LOGCFG_DUMP) == 0)
                return LOG_OK;

            int len;
            string strStat, strAscii, strChar;

            len = strValue.Length;

            strStat = string.Format("memory dump ({0} bytes)", len);

            int f;
            strAscii = "";

            for (f = 0; f < len; f++)
            {
                if (f % 10 == 0)
                    strAscii += string.Format("[da {0} a {1}]=", f + 1, f + 10);

                int c = Convert.ToInt32(pBuffer.Substring(f, 1));
                if (c > '\x0020' && c < '\x007F')
                    strChar = "(" + c.ToString() + ")";
                else
                    strChar = "   ";

                strAscii += string.Format("{0,2:X}{1} ", c, strChar);
            }

            StringBuilder strMsg = new StringBuilder(strAscii);

            return _Append(level, performanceCounter, argumentDescr, codeLocationDescr, value, strStat, strMsg);
        }

        /// <summary>
        /// Lets a caller skip building costly arguments. It returns true only when logging is
        /// enabled, the level passes and a file is open.
        /// </summary>
        public bool WillWrite(uint level)
        {
            return (WriteEnabled(level) == LOG_OK);
        }

        /// <summary>
        /// Checks the enabled bit, then the level, then the open file. Levels at or above the
        /// configured one pass: with level 500, lines at 500 and 9999 are written and 499 is
        /// skipped. The level is compared as int, so values above int.MaxValue turn negative and
        /// are skipped.
        /// </summary>
        public int WriteEnabled(uint level)
        {
            if ((m_flags & LOGCFG_LOG_ENABLED) == 0)
                return LOG_LEVEL_SKIP;

            if ((int)level < m_level)
                return LOG_LEVEL_SKIP;

            if (m_fh == null)
                return LOG_FILE_NOT_OPEN;

            return LOG_OK;
        }

        /// <summary>
        /// Always returns LOG_OK, and a missing folder means nothing to delete. It is called with
        /// the name before any timestamp or PID is added, so the wildcard in the middle of the
        /// pattern covers the per-run names and their rotation backups.
        /// </summary>
        private int deleteOldLogs(string logFilename, int ndaysToKeep)
        {
            DateTime dtCutoff = DateTime.Now.AddDays(-ndaysToKeep);

            string logCartella = Path.GetDirectoryName(logFilename);

            DirectoryInfo d = new DirectoryInfo(logCartella);
            if (!d.Exists)
                return LOG_OK;

            // Only this log's files: its base name, then anything, then its extension and any
            // rotation suffix, e.g. "app*.csv*".
            FileInfo[] fInfo = d.GetFiles(Path.GetFileNameWithoutExtension(logFilename) + "*" + Path.GetExtension(logFilename) + "*");

            foreach (FileInfo f in fInfo)
            {
                DateTime dt = File.GetLastWriteTime(f.FullName);
                if (dt < dtCutoff)
                {
                    try
                    {
                        File.Delete(f.FullName);
                    }
                    catch
                    {
                        // a log that cannot be deleted is left in place
                    }
                }
            }

            return LOG_OK;
        }

        /// <summary>
        /// Keeps one backup: the previous backup is deleted, the current file is renamed to it, and
        /// a fresh file opened under the current name gets a header.
        /// </summary>
        private int limitFileSize()
        {
            if (m_qtLogLines >= m_MaxqtLogLines)
            {
                bool okMove = false;
                // Closing first writes out buffered lines, so the rename moves the file with all
                // its lines.
                m_fh.Close();

                try
                {
                    // File.Delete does nothing when no backup exists yet, so the first rotation
                    // goes on to the move.
                    File.Delete(m_fNameTmp);
                    File.Move(m_fName, m_fNameTmp);
                    okMove = true;
                }
                catch
                {
                    okMove = false;
                }

                // The new writer is opened whether or not the move worked. If the move failed, the
                // line count is not reset, so this whole close, delete and move sequence runs
                // again on every later line until a move succeeds. If the file cannot be reopened,
                // the log is left closed.
                try
                {
                    m_fh = new StreamWriter(m_fName, true, Encoding.UTF8);
                }
                catch
                {
                    m_fh = null;
                    return LOG_OPEN_ERROR;
                }

                if (okMove)
                {
                    printHeader();
                    m_qtLogLines = 0;
                }
            }

            return LOG_OK;
        }

    } // log2File

    /// <summary>
    /// Adds startup from per-user registry settings. logPath holds the resolved folder once logInit
    /// has run.
    /// </summary>
    public class AvesLog : log2File
    {
        private string m_logPath;
        public string logPath { get { return m_logPath; } }

        public int logInit()
        {
            return logInit("AvesNetLog");
        }

        /// <summary>
        /// Runs in order: defaults, registry overrides, folder resolution and creation, the
        /// auto-off check, then Open and a checkpoint line. The folder is created even when logging
        /// is disabled.
        /// </summary>
        public int logInit(string logBaseFileName)
        {
            // -1) valori default e log x debug

            ConfigurazioneSql_n.LogCfg_s cfg = new ConfigurazioneSql_n.LogCfg_s();

            cfg.SetDefault();

            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser;

            // Opened writable because the auto-off step below may write SqlLogFlags back. Each
            // value is cast directly, so the numeric values must be stored as DWORDs and the path
            // as a string, or the cast throws.
            Microsoft.Win32.RegistryKey subkey = rk.OpenSubKey("Software\\Braranex\\Aves\\Sql", true);
            if (subkey != null)
            {
                object oRV;
                oRV = subkey.GetValue("SqlLogLevel");
                if (oRV != null) cfg.level = (int)oRV;
                oRV = subkey.GetValue("SqlLogFlags");
                if (oRV != null) cfg.flags = (int)oRV;
                oRV = subkey.GetValue("SqlLogKeepDays");
                if (oRV != null) cfg.keepDays = (int)oRV;
                oRV = subkey.GetValue("SqlLogSizeLimitLines");
                if (oRV != null) cfg.sizeLimitLines = (int)oRV;
                oRV = subkey.GetValue("SqlLogPath");
                if (oRV != null) cfg.path = (string)oRV;
            }

            // A "./" or ".\" path is taken from the current directory, one level up when that
            // directory ends in "net" or "net.test" (in any case). For example, "C:\App\net" with
            // ".\Log" gives "C:\App\Log".
            if (cfg.path.StartsWith("./") || cfg.path.StartsWith(".\\"))
            {
                string curPath = Environment.CurrentDirectory;
                if (curPath.ToLower().EndsWith("net") || curPath.ToLower().EndsWith("net.test"))
                {
                    int i = curPath.LastIndexOf("\\");
                    if (i > 0)
                        curPath = curPath.Substring(0, i);
                }
                m_logPath = curPath + "\\" + cfg.path.Substring(2);
            }
            else if (cfg.path.StartsWith("../") || cfg.path.StartsWith("..\\"))
            {
                // A "../" or "..\" path goes one level above the current directory, e.g.
                // "C:\App\bin" with "..\Log" gives "C:\App\Log". Only the first such prefix is
                // removed.
                string curPath = Environment.CurrentDirectory;
                int i = curPath.LastIndexOf("\\");
                if (i > 0)
                    curPath = curPath.Substring(0, i);
                m_logPath = curPath + "\\" + cfg.path.Substring(3);
            }
            else
            {
                // Any other path, absolute or relative, is used exactly as given.
                m_logPath = cfg.path;
            }

            try
            {
                System.IO.Directory.CreateDirectory(m_logPath);
            }
            catch
            {
                return LOG_OPEN_ERROR;
            }

            // Auto-off applies only when both the enabled and auto-off bits are set. The stored
            // date is a "yyyyMMddHHmm" string, and its fixed-width digits make string order match
            // time order, so logging is switched off once the stored minute is now or already
            // past.
            if ((cfg.flags & (ConfigurazioneSql_n.LogCfg_s.LOGCFG_LOG_ENABLED | ConfigurazioneSql_n.LogCfg_s.LOGCFG_AUTO_OFF)) == (ConfigurazioneSql_n.LogCfg_s.LOGCFG_LOG_ENABLED | ConfigurazioneSql_n.LogCfg_s.LOGCFG_AUTO_OFF))
            {
                // anche se ho altri flag settati, vale la data di AUTO OFF

                string tsStart;
                // Without a stored date, the start is the current minute, which already counts as
                // reached, so logging is switched off at once.
                if (subkey != null)
                {
                    object oRV;
                    oRV = subkey.GetValue("SqlLogAutoOffDate");
                    if (oRV != null)
                        tsStart = (string)oRV;
                    else
                        tsStart = DateTime.Now.ToString("yyyyMMddHHmm");
                }
                else
                {
                    tsStart = DateTime.Now.ToString("yyyyMMddHHmm");
                }

                string tsCur = DateTime.Now.ToString("yyyyMMddHHmm");
                if (tsStart.CompareTo(tsCur) <= 0)
                {
                    // The cleared flags are written back, so later starts stay off until the
                    // registry flags are changed again. A failed write surfaces as an exception
                    // rather than as a return code.
                    cfg.flags &= ~ConfigurazioneSql_n.LogCfg_s.LOGCFG_LOG_ENABLED;
                    try
                    {
                        if (subkey != null) subkey.SetValue("SqlLogFlags", cfg.flags);
                    }
                    catch
                    {
                        throw new Exception("Errore in scrittura registry");
                    }
                }
            }

            if (subkey != null)
                subkey.Close();

            // If the enabled bit ended up clear, Open returns LOG_OK without opening a file, and
            // the checkpoint line below is filtered out.
            int ret = Open(m_logPath, logBaseFileName, cfg.level, cfg.flags, cfg.keepDays, cfg.sizeLimitLines, ';');
            if (ret == LOG_OK)
                Append(9999, -1, "DEBUG", "logInit", ret, "", "checkPoint");
            return ret;
        }

    } // AvesLog

    /// <summary>
    /// The static constructor creates the single shared instance before first use. Its flags are 0,
    /// so it writes nothing until logInit or Open is called on it.
    /// </summary>
    public static class AvesLogInstance_c
    {
        public static AvesLog m_gLog;
        public static AvesLog gLog
        {
            get
            {
                lock (m_gLog) { return m_gLog; }
            }
        }

        static AvesLogInstance_c()
        {
            m_gLog = new AvesLog();
        }
    }
} // ns
