/*
 * Writes progress lines to the console: a named block's start, its indented messages, and, on
 * Dispose, its end with the time elapsed since construction. The static Quiet flag silences every
 * line.
 */
using System;
using System.Diagnostics;

namespace Provsioning
{
    public static class LogManager
    {
        public static bool Quiet;
    }

    public class LogBlock : IDisposable
    {
        readonly string name;
        readonly Stopwatch sw = Stopwatch.StartNew();

        public LogBlock(string name)
        {
            this.name = name;
            Write(">>> " + name);
        }

        public void Info(string message) => Write("    " + message);

        public void Dispose() => Write("<<< " + name + " (" + sw.Elapsed + ")");

        static void Write(string line)
        {
            if (!LogManager.Quiet)
                Console.WriteLine(line);
        }
    }
}
