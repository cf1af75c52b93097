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
            // The text is only treated as a format when values are given, so a plain text with
            // braces in it is printed as it is.
            System.Console.WriteLine(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), arg.Length > 0 ? string.Format(format, arg) : format));
        }
        public static void Write(string format, params object[] arg)
        {
            System.Console.Write(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), arg.Length > 0 ? string.Format(format, arg) : format));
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
