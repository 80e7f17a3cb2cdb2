/*
 * Logs one console line with a local timestamp and severity. When args are given, message is a
 * composite format string, so ("{0} items", 3) prints "3 items".
 */
using System;

namespace GALLANIX.WebServer
{
    public enum Severity
    {
        Error,
        Notice,
        Info,
        Trace,
        Verbose
    }

    public static class Logger
    {
        public static void Write(Severity severity, object message, params object[] args)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {severity}: {(args.Length > 0 ? string.Format(message.ToString(), args) : message)}");
        }
    }
}
