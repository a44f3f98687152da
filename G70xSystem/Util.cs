/*
 * Provides shared helpers: logging through a replaceable LogHandler that writes to the console by
 * default, and cleanup that turns raw device replies into lines separated by carriage returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Text;

namespace G70xSystem
{
    public delegate void TextMessage(string msg);
    public static class Util
    {
        /// <summary>
        /// Setting this to null silences all logging, because both writers use ?.Invoke.
        /// </summary>
        public static TextMessage LogHandler { get; set; } = new TextMessage(innerLogHandler);

        private static void innerLogHandler(string msg) 
        {
            Console.WriteLine(msg);
        }
        public static void WriteLog(string msg) 
        {
            LogHandler?.Invoke(msg);
        }
        public static void WriteLogLine(string msg)
        {
            LogHandler?.Invoke(msg+Environment.NewLine);
        }
        private static SynchronizationContext appContext = new SynchronizationContext();

        /// <summary>
        /// Splits on both CR and LF, drops empty pieces, replaces GRAY with GREY and ends each kept
        /// line with '\r'; "A\r\n\r\nB" becomes "A\rB\r".
        /// </summary>
        public static string CleanString(string str)
        {
            var sb = new StringBuilder();
            var s = str.Split(new char[] { '\r', '\n' });
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i].Length > 0)
                {
                    s[i] = s[i].Replace("GRAY", "GREY");
                    sb.Append(s[i]);
                    sb.Append('\r');
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Drops only a trailing empty element, so "A\rB\r" gives ["A", "B"] and an empty string
        /// gives an empty array.
        /// </summary>
        public static string[] GetLines(string str)
        {
            var lines = new List<string>(str.Split('\r'));
            if (lines.Count > 0)
            {
                if (lines.Last().Length == 0)
                    lines.RemoveAt(lines.Count - 1);
            }
            return lines.ToArray();
        }
    }
}
