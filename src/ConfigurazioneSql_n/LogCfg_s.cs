/*
 * Holds the settings a logger is opened with: a flag bit mask whose bit values match the logger's
 * flags of the same names, so the mask can be passed on unchanged, plus a folder, a minimum level,
 * days to keep old logs and a line limit per file.
 */
namespace ConfigurazioneSql_n
{
    public class LogCfg_s
    {
        // log configuration flags

        public const int LOGCFG_LOG_ENABLED = 1;
        public const int LOGCFG_OPEN_NEW_FILE_TIMESTAMP = 2;
        public const int LOGCFG_OPEN_NEW_FILE_PID = 4;
        public const int LOGCFG_FLUSH = 8;
        public const int LOGCFG_DELETE_OLD_LOGS = 16;
        public const int LOGCFG_LIMIT_FILE_SIZE = 32;
        public const int LOGCFG_AUTO_OFF = 64;

        public const int LOGCFG_TIMESTAMP = 65536;
        public const int LOGCFG_HEADER = 131072;
        public const int LOGCFG_LOG_ID = 262144;
        public const int LOGCFG_PROFILER = 524288;
        public const int LOGCFG_DUMP = 1048576 * 1;
        
        /// <summary>
        /// Adds up to 196726. The enabled bit 1 is not part of it, so logging stays off until a
        /// caller sets that bit.
        /// </summary>
        public const int LOGCFG_DEFAULT =
            LOGCFG_OPEN_NEW_FILE_TIMESTAMP |
            LOGCFG_OPEN_NEW_FILE_PID |
            LOGCFG_DELETE_OLD_LOGS |
            LOGCFG_LIMIT_FILE_SIZE |
            LOGCFG_AUTO_OFF |
            LOGCFG_TIMESTAMP |
            LOGCFG_HEADER;

        public int        flags ;
        public string     path ; 
        public int        level ;
        public int        keepDays ;
        public int        logAutoOffTimeout;
        public int        sizeLimitLines;
        
        public LogCfg_s() { SetDefault() ; }

        /// <summary>
        /// The constructor also calls this, so a new instance already holds these values, and
        /// calling it again resets every field.
        /// </summary>
        public void SetDefault()
        {
          flags = LOGCFG_DEFAULT ;
          path  = ".\\Log" ;
          level = 500 ;
          keepDays = 21 ;
          logAutoOffTimeout = 24;
          sizeLimitLines = 1000;
        }
    }
}
