/*
 * Writes console lines made of time, level and text, applying string.Format only when arguments
 * are given.
 */
using System;

namespace Common.ClassLib
{
    public static class Log
    {
        public static void Debug(string text)
        {
            Write("Debug", text);
        }

        public static void Info(string format, params object[] args)
        {
            Write("Info", Format(format, args));
        }

        public static void Fatal(Exception exception, string format, params object[] args)
        {
            Write("Fatal", exception.GetType().Name + ": " + Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments the text is left as it is, so braces in it cannot make
            // string.Format throw.
            return args.Length == 0 ? format : string.Format(format, args);
        }

        private static void Write(string level, string text)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }
}
