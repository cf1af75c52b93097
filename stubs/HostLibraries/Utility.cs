// Stand-in for the host application's utility library (ImageAS.Utilities), which can't be had
// here: only the members that FENVOZO.XRaySource calls.
using System;
using System.Reflection;

namespace ImageAS.Utilities
{
    public static class Utility
    {
        /// <summary>
        /// Loads the assembly by name and creates an instance of the class.
        /// </summary>
        public static object LoadObject(string assemblyName, string classFullName)
        {
            return Assembly.Load(assemblyName).CreateInstance(classFullName);
        }

        /// <summary>
        /// The folder the settings files are kept in: the program's base directory.
        /// </summary>
        public static string GetConfigFilePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
