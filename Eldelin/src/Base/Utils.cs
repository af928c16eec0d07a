using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Base
{
    public static class Utils
    {
        /// <summary>
        /// Set by the host.
        /// </summary>
        public static bool IsDevEnvironment { get; set; }

        /// <summary>
        /// Set by the host; null when it names none.
        /// </summary>
        public static string AppNameWithModifier { get; set; }

        public static string OSVersion { get { return RuntimeInformation.OSDescription; } }

        public static string Platform { get { return RuntimeInformation.RuntimeIdentifier; } }

        /// <summary>
        /// The OS's local application data folder, created when missing.
        /// </summary>
        public static string GetLocalApplicationDataDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        }

        /// <summary>
        /// Escapes a query value; throws on null.
        /// </summary>
        public static string UrlEncode(string s)
        {
            return Uri.EscapeDataString(s);
        }

        /// <summary>
        /// Runs the program to its end and returns its exit code; throws when it can't start.
        /// </summary>
        public static int RunProcess(string cmd, string args, out string stdout, out string stderr)
        {
            using (var p = new ChildProcess())
            {
                p.StartInfo.FileName = cmd;
                p.StartInfo.Arguments = args;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.Start();

                // Both streams are read at once, so neither can fill up and stall the child.
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                stderr = err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static int RunProcess(string cmd, string args, out string stdout)
        {
            string stderr;
            return RunProcess(cmd, args, out stdout, out stderr);
        }

        /// <summary>
        /// Reads the stream's lines on a background task and hands each to the callback.
        /// </summary>
        public static void DumpProcessStream(StreamReader reader, Action<string> callback)
        {
            Task.Run(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    callback(line);
                }
            });
        }

        /// <summary>
        /// Parses an enum member's name, ignoring case.
        /// </summary>
        public static T Parse<T>(string s) where T : struct
        {
            return Enum.Parse<T>(s, true);
        }
    }
}
