/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * The program's writable work folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace ControlLibrary
{
    public static class AssemblyData
    {
        /// <summary>
        /// storeLocal when given (store install), else %APPDATA%\(assembly name); created when missing
        /// </summary>
        public static string GetFilePath(Assembly asm, string storeLocal)
        {
            string path = string.IsNullOrEmpty(storeLocal)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), asm.GetName().Name)
                : storeLocal;
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
