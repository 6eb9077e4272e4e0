/*
 * Appends one tab-separated line per call to log.txt in an app folder under local app data: local
 * timestamp with offset, level, calling type and method, then the message. i also echoes the
 * message to the console; e writes only to the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace lanvozo
{
    class LogHelper
    {
        public enum Type
        {
            INFO,
            ERROR
        }

        private static string mLocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static string mLogDirPath = Path.Combine(mLocalAppDataPath, "LanvoZo");
        private static string mLogFilePath = Path.Combine(mLogDirPath, "log.txt");
        /// <summary>
        /// Serializes writes from threads of this process, so lines do not interleave and the file
        /// is never opened twice at once.
        /// </summary>
        private static object mFileLock = new object();

        /// <summary>
        /// NoInlining on i, e, write and getSource keeps each one as its own stack frame, and the
        /// fixed frame index in getSource depends on that.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void i(string message)
        {
            write(Type.INFO, message);

            Console.WriteLine("LANVOZOINFO - " + message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void e(string message)
        {
            write(Type.ERROR, message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void write(Type type, string message)
        {
            string timestamp = getCurrentTimestamp();

            lock (mFileLock)
            {
                // Creates the folder on first use and does nothing when it already exists.
                Directory.CreateDirectory(mLogDirPath);

                using (StreamWriter writer = !File.Exists(mLogFilePath)
                    ? File.CreateText(mLogFilePath)
                    : File.AppendText(mLogFilePath))
                {
                    writer.WriteLine(
                        timestamp +
                        "\t" + getTypeString(type) +
                        "\t" + getSource() +
                        "\t" + message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string getSource()
        {
            // Frame 0 is getSource, 1 is write and 2 is i or e, so frame 3 is the method that
            // logged; calling write or getSource through any other path shifts this.
            MethodBase method = new StackTrace().GetFrame(3).GetMethod();
            return method.DeclaringType?.ToString() + ":" + method.Name;
        }

        private static string getCurrentTimestamp()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        private static string getTypeString(Type type)
        {
            switch (type)
            {
                case Type.INFO: return "INFO";
                case Type.ERROR: return "ERROR";
                default: return "N/A";
            }
        }
    }
}
