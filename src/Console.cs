using System;

namespace FENVOZO.XRaySource
{
    /// <summary>
    /// Shadows System.Console inside this namespace so every log line gets a millisecond timestamp.
    /// </summary>
    internal class Console
    {
        public static void WriteLine(string format, params object[] arg)
        {
            // The timestamp is placed into the format string itself, so braces in it would break
            // formatting; the values are then passed through unchanged.
            System.Console.WriteLine(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), format), arg);
        }
        public static void Write(string format, params object[] arg)
        {
            System.Console.Write(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), format), arg);
        }

        public static void WriteLine(object obj)
        {
            System.Console.WriteLine(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), obj.ToString()));
        }
        public static void Write(object obj)
        {
            System.Console.Write(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), obj.ToString()));
        }
    }
}
