using System;
using System.Collections.Generic;

namespace Melmedex.HPC.LogUtilities
{
    /// <summary>
    /// Writes log lines to the console, and keeps them in memory until DisableCache is called.
    /// </summary>
    public static class LogService
    {
        private static readonly object _lock = new object();
        private static List<string> _cache = new List<string>();

        public static void Info(string format, params object[] args)
        {
            var line = args.Length == 0 ? format : string.Format(format, args);
            lock (_lock)
            {
                Console.WriteLine(line);
                _cache?.Add(line);
            }
        }

        public static void DisableCache()
        {
            lock (_lock)
            {
                _cache = null;
            }
        }
    }
}
