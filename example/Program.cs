/*
 * Shows the shared logger in use: it initialises it from the registry settings, with an optional
 * file name from the first argument, prints the result and path, writes three entries with
 * different levels and profiler values, and then closes it.
 */
using System;
using Log_n;

namespace Example_n
{
    class Program
    {
        static void Main(string[] args)
        {
            AvesLog log = AvesLogInstance_c.gLog;

            // The registry key HKEY_CURRENT_USER\Software\Braranex\Aves\Sql decides what is written.
            int ret = args.Length > 0 ? log.logInit(args[0]) : log.logInit();
            Console.WriteLine("logInit: {0}, logPath: {1}", ret, log.logPath);

            log.Append(100, -1, "Example", "Main", 1, "below", "below the default level 500");
            // The trailing arguments fill the numbered placeholders, so this message reads "1 + 2
            // = 3".
            log.Append(500, 0, "Example", "Main", 2, "format", "{0} + {1} = {2}", 1, 2, 1 + 2);
            log.Append(9999, 1, "Example", "Main", 3, "profiler", "time since the line above");

            Console.WriteLine("WillWrite(100): {0}", log.WillWrite(100));
            log.Close();
        }
    }
}
