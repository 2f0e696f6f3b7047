/*
 * Reads a port and a web folder from the command line, hands them to LocalServer, calls Start,
 * then blocks the main thread forever so the process keeps running. Any startup exception is
 * written to standard error and gives exit code 1. ApiResult pairs a success flag with a message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace OfflineTallyConnector
{
    internal static class Program
    {
        // Arguments: [connector port, default 12121] [web root, default "web" beside the program].
        private static int Main(string[] args)
        {
            try
            {
                // A non-numeric port such as "abc" throws here, and the catch below turns that
                // into exit code 1.
                int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 12121;
                string webRoot = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
                new LocalServer(port, webRoot).Start();
                Console.WriteLine("Offline Tally Connector listening on http://127.0.0.1:" + port + "/");
                // An infinite sleep does not return normally, so the return below is not reached
                // while the server runs.
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            catch (Exception ex)
            {
                ReportFatal(ex, true);
                return 1;
            }
        }

        /// <summary>
        /// The flag only picks the prefix; the full exception text follows it.
        /// </summary>
        public static void ReportFatal(Exception ex, bool terminating)
        {
            Console.Error.WriteLine((terminating ? "Fatal error: " : "Error: ") + ex);
        }
    }

    internal sealed class ApiResult
    {
        public ApiResult(bool success, string message)
        {
            this.success = success;
            this.message = message;
        }

        /// <summary>
        /// Private setters mean both values are fixed by the constructor.
        /// </summary>
        public bool success { get; private set; }
        public string message { get; private set; }
    }
}
