/*
 * Keeps a process-wide debug switch that starts off; while DebugMode is true, LogDebugInfo writes
 * each message to standard output prefixed with the local time to the millisecond.
 */
using System;

namespace eIDConfig
{

    public static class Debug
    {
        private static bool _debugMode;
        
        static Debug()
        {
            _debugMode = false;
        }
        
        public static bool DebugMode
        {
            get {return _debugMode;}
            set {_debugMode = value;}
        }
        
        public static void LogDebugInfo(string debugMessage)
        {
            if(_debugMode)
            {
                DateTime dt = DateTime.Now; 
                string formattedDateTime = dt.ToString("yyyy-MM-dd HH:mm:ss,fff");
                Console.WriteLine("DEBUG - " + formattedDateTime + " - " + debugMessage);
            }
        } 
    }
}
